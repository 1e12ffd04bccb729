/*
 * Wraps provider calls for lookup lists (asset expense types, drivers, projects, departments),
 * push-notification setup and settings, in-app alerts, and trip data, so that each runs on a
 * background task and reports back through callbacks. Most methods first return early if
 * `_platformUi.DidConnectivityChange` reports a change, may show a loader, and then run the
 * provider call with `Task.Run`. A continuation sends the result to the success callback, or a
 * faulted task's exception to the error path. The list and trip loaders pick a UI or current
 * scheduler and can show a retry dialog. The notification methods use `GetTaskScheduler()` and
 * pass errors straight to `onError`.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers;
using DrataNix.Mobile.Core.Providers.Interface;

namespace DrataNix.Mobile.Ui
{
	public partial class SharedUi : ISharedUi
	{
		/// <summary>
		/// Loads the organisation's asset expense types without blocking the caller and delivers
		/// them to `onLoaded`. The public loaders below follow the same sequence: connectivity
		/// check, optional loader, scheduler choice, `Task.Run`, then a continuation that sorts
		/// success from failure.
		/// </summary>
		public void LoadAssetExpenseTypes(object context, bool isOnline, Action<Exception> onError, Action<List<AssetExpenseType>> onLoaded,
											Action onCancelled = null, bool showLoader = true)
		{
			// If the platform reports a connectivity change, the method returns at once and none
			// of the callbacks is invoked.
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadAssetExpenseTypes");

			// The loader is shown here, but nothing in this method dismisses it. Whatever handles
			// the callbacks or the platform UI has to remove it.
			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Asset Expense Types");
			}

			// The continuation is posted back to the captured synchronization context only when
			// there is one and the app is in the foreground, so the callbacks and dialogs run on
			// the UI thread. Otherwise it runs on `TaskScheduler.Current`, which on a background
			// thread is usually the thread pool.
			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			// `response.Result` is read only on the non-faulted path. `CancellationToken.None`
			// means the continuation itself is never cancelled.
			Task.Run(() => _assetExpenseTypeProvider.LoadForOrganisation()).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					// Foreground state is checked again inside the continuation, because the app
					// may have gone to the background while the load was running.
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					// When the caller supplied `onCancelled` and the app is now in the background,
					// the failure is reported as a cancellation. No dialog is shown and `onError`
					// is not called.
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					// `response.Exception` is an `AggregateException`. `GetActualException`
					// derives from it the single exception that is tested below and passed to
					// `onError`.
					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						// An authentication failure goes straight to `onError` with no dialog, so
						// the caller can react to it directly, for example by sending the user to
						// sign in.
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							// For any other error, a "Please try again." dialog is shown, and
							// `onError` is passed to it as the dialog's callback rather than being
							// called here.
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Expense Types", () => {
								onError?.Invoke(exception);
							});
						}
					}
					// In the background without `onCancelled`, a failure invokes no callback at
					// all.
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Returns whatever the provider currently holds; it does not call `LoadAssetExpenseTypes`
		/// or trigger a load.
		/// </summary>
		public List<AssetExpenseType> GetAssetExpenseTypes()
		{
			return _assetExpenseTypeProvider.GetAssetExpenseTypes();
		}

		/// <summary>
		/// Same flow as `LoadAssetExpenseTypes`, except that a failure never takes the
		/// `onCancelled` route. In the foreground it goes to `onError` or to a dialog; in the
		/// background nothing is invoked.
		/// </summary>
		public void LoadDrivers(object context, bool isOnline, Action<Exception> onError, Action<List<Driver>> onLoaded,
						Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadDrivers");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Drivers");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _driverProvider.LoadForOrganisation()).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					// Recomputed here only to decide whether the dialog or `onError` may be shown.
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Drivers", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Returns the provider's current driver list without loading.
		/// </summary>
		public List<Driver> GetDrivers()
		{
			return _driverProvider.GetDrivers();
		}

		/// <summary>
		/// Same flow as `LoadDrivers`, using the project provider and project-specific loader and
		/// dialog text.
		/// </summary>
		public void LoadProjects(object context, bool isOnline, Action<Exception> onError, Action<List<Project>> onLoaded,
						Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadProjects");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Projects");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _projectProvider.LoadForOrganisation()).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Projects", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Returns the provider's current project list without loading.
		/// </summary>
		public List<Project> GetProjects()
		{
			return _projectProvider.GetProjects();
		}

		/// <summary>
		/// Same flow as `LoadDrivers`, using the department provider.
		/// </summary>
		public void LoadDepartments(object context, bool isOnline, Action<Exception> onError, Action<List<Department>> onLoaded,
										Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadDepartments");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Departments");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _departmentProvider.LoadForOrganisation()).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Departments", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Returns the provider's current department list without loading.
		/// </summary>
		public List<Department> GetDepartments()
		{
			return _departmentProvider.GetDepartments();
		}

		/// <summary>
		/// The parameterless provider call is tried first. If it returns null, the overload taking
		/// `0` is used as a fallback.
		/// </summary>
		public string GetCurrentStoredFcmToken()
		{
			return _notificationProvider.GetCurrentFcmToken() ?? _notificationProvider.GetCurrentFcmToken(0);
		}

		/// <summary>
		/// The token is kept in `_latestFcmToken` and handed to the notification provider before
		/// `UpdateFcmTokens` runs.
		/// </summary>
		public void SetLatestFcmToken(string fcmToken)
		{
			_latestFcmToken = fcmToken;

			_notificationProvider.SetCurrentFcmToken(fcmToken);

			UpdateFcmTokens();
		}

		/// <summary>
		/// Registers or updates this device for push notifications. No loader is shown, there is no
		/// foreground check, and a failure always goes directly to `onError`.
		/// </summary>
		public void RegisterForNotifications(object context, bool isOnline, AppInstallation deviceInfo, Action<Exception> onError, Action<bool> onRegistered,
							Action onCancelled = null, bool force = false)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			// Registration is skipped when `deviceInfo` equals the last installation registered
			// successfully. Passing `force` as true bypasses this check.
			if ((_lastRegisteredAppInstallation != null) && _lastRegisteredAppInstallation.Equals(deviceInfo) && !force)
			{
				// we have already registered - don't do it again
				return;
			}

			DebugLog("SharedUI: RegisterForNotifications");

			// The continuation scheduler comes from `GetTaskScheduler()`, not from the inline
			// foreground test used by the list loaders.
			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.RegisterUpdateDevice(deviceInfo)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					// No dialog is shown, and `_lastRegisteredAppInstallation` is left unchanged,
					// so the next call with the same `deviceInfo` will try to register again.
					onError?.Invoke(exception);
					return;
				}

				// The installation is remembered only after a successful call. This is what lets
				// the duplicate check above skip later calls.
				_lastRegisteredAppInstallation = deviceInfo;
				onRegistered?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Fetches the push-notification registration status for a device identifier and app name.
		/// Errors are passed straight to `onError`, whatever the foreground state.
		/// </summary>
		public void GetNotificationEnabledStatus(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName,
														Action<Exception> onError, Action<PushNotificationStatus> onLoaded,
														Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: GetNotificationEnabledStatus");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Notification Settings");
			}

			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.GetRegistrationStatus(deviceIdentifier, appName)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					onError?.Invoke(exception);
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Fetches which push-notification types are enabled for the device and app. It uses the
		/// same callback-only error handling as `GetNotificationEnabledStatus`.
		/// </summary>
		public void GetEnabledNotificationTypes(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName,
												Action<Exception> onError, Action<PushNotificationTypes> onLoaded,
												Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: GetEnabledNotificationTypes");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Notification Settings");
			}

			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.GetEnabledPushNotificationTypes(deviceIdentifier, appName)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					onError?.Invoke(exception);
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);

		}

		/// <summary>
		/// Sends the chosen notification types to the provider. `onUpdated` receives the provider's
		/// boolean result. No loader is shown.
		/// </summary>
		public void SetEnabledNotificationTypes(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName,
												PushNotificationTypes notificationTypes,
												 Action<Exception> onError, Action<bool> onUpdated,
												 Action onCancelled = null)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: SetEnabledNotificationTypes");

			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.SetEnabledPushNotificationTypes(deviceIdentifier, appName, notificationTypes)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					onError?.Invoke(exception);
					return;
				}

				onUpdated?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Asks the provider to switch notifications on or off for the device, according to
		/// `desiredState`. The provider's boolean result goes to `onUpdated`.
		/// </summary>
		public void UpdateNotificationEnabledStatus(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName, bool desiredState,
														Action<Exception> onError, Action<bool> onUpdated,
														 Action onCancelled = null)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: UpdateNotificationEnabledStatus");

			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.SetEnabledStatus(deviceIdentifier, appName, desiredState)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					onError?.Invoke(exception);
					return;
				}

				onUpdated?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Runs the provider's address-book mapping setup in the background and reports its boolean
		/// result to `onConfigured`.
		/// </summary>
		public void ConfigureUserMappingForNotifications(object context, bool isOnline, Action<Exception> onError, Action<bool> onConfigured,
															Action onCancelled = null)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: ConfigureUserMappingForNotifications");

			var scheduler = GetTaskScheduler();

			Task.Run(() => _notificationProvider.ConfigureAddressBookMapping()).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					Exception exception = GetActualException(response.Exception);
					onError?.Invoke(exception);
					return;
				}

				onConfigured?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Routes an incoming notification either into the dispatch-request queue or to the
		/// platform's asset alert. It does nothing unless a user is authenticated and an
		/// organisation has been selected, or if `notification` is null.
		/// </summary>
		public void ConfigureInAppAlert(object context, Notification notification)
		{
			if (_userProvider.IsAuthenticated() && _organisationProvider.HasOrganisationBeenSelected())
			{
				if (notification != null)
				{
					if (notification.TypeId == 4 ||
						 notification.TypeId == 8)
					{
						//pending dispatch request notifications
						if (!_userProvider.CanAccessDispatchRequests())
						{
							// A user without dispatch-request access gets an error dialog, and the
							// notification is neither queued nor shown.
							_platformUi.ShowInformation(context, $"User is not permitted to receive dispatch request notifications", "Error");
							return;
						}

						// The notification is registered before the iterator check below. A
						// notification that arrives while an iteration is running is therefore
						// still recorded.
						RegisterPendingDispatchNotification(notification);

						// `DispatchRequestNotificationIterator` is started only when
						// `_isCheckingNotification` is false. This stops a second iteration from
						// starting while one is already running.
						if (!_isCheckingNotification)
						{
							DispatchRequestNotificationIterator(context, notification);
						}
					}
					else
					{
						// Notifications of every other type are handed to the platform UI.
						_platformUi.ConfigureAssetAlert(context, notification);
					}
				}
			}
		}

		/// <summary>
		/// Loads the trips for one asset between the UTC start and end dates, passing
		/// `forceRefresh` through to the trip provider. It uses the same flow as
		/// `LoadAssetExpenseTypes`, including the background `onCancelled` route.
		/// </summary>
		public void LoadAssetTrips(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<Trip>> onLoaded,
									Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadAssetTrips");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Asset Trips");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.LoadForAsset(assetId, startDateUtc, endDateUtc, forceRefresh)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Trips", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Same as `LoadAssetTrips`, but the trips are selected by `driverId`.
		/// </summary>
		public void LoadDriverTrips(object context, bool isOnline, int driverId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<Trip>> onLoaded,
									Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadDriverTrips");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Driver Trips");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.LoadForDriver(driverId, startDateUtc, endDateUtc, forceRefresh)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Driver Trips", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Loads the point data for one trip. The result is a `KeyValuePair` holding a jagged
		/// `double` array and a flag, both passed to `onLoaded` unchanged.
		/// </summary>
		public void LoadTripPoints(object context, bool isOnline, int tripId, Action<Exception> onError, Action<KeyValuePair<double[][], bool>> onLoaded,
									Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadTripPoints");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Trip Data");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.LoadPoints(tripId)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Trip Data", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Loads daily coverage points for an asset on a local date, with `nightMode` and
		/// `forceRefresh` passed to the provider. Here `forceRefresh` is an optional parameter
		/// placed after `onCancelled`, so callers that pass it positionally must also pass
		/// `onCancelled`.
		/// </summary>
		public void LoadAssetDailyCoveragePoints(object context, bool isOnline, int assetId, DateTime dateLocal, bool nightMode,
													Action<Exception> onError, Action<KeyValuePair<double[][], bool>> onLoaded,
													Action onCancelled = null, bool forceRefresh = false, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: LoadAssetDailyCoveragePoints");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Loading Daily Coverage");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.LoadAssetDailyCoveragePoints(assetId, dateLocal, nightMode, forceRefresh)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Load Daily Coverage Data", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onLoaded?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Assigns a project to a trip and reports the provider's boolean result to `onUpdated`.
		/// Failures follow the same foreground, background and authentication rules as the trip
		/// loaders.
		/// </summary>
		public void UpdateTripProject(object context, bool isOnline, int tripId, int projectId,
										Action<Exception> onError, Action<bool> onUpdated,
										Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: UpdateTripProject");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Updating Trip Project");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.AssignProject(tripId, projectId)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					if (inForeground)
					{
						if (exception is UserNotAuthenticatedException)
						{
							onError?.Invoke(exception);
						}
						else
						{
							_platformUi.ShowInformation(context, "Please try again.", "Unable To Update Trip Project", () => {
								onError?.Invoke(exception);
							});
						}
					}
					return;
				}

				onUpdated?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		/// <summary>
		/// Assigns a trip type to a trip. It follows the same flow as `UpdateTripProject`, except
		/// for how foreground errors are handled.
		/// </summary>
		public void UpdateTripType(object context, bool isOnline, int tripId, int tripTypeId,
										Action<Exception> onError, Action<bool> onUpdated,
										Action onCancelled = null, bool showLoader = true)
		{
			if (_platformUi.DidConnectivityChange(context, isOnline))
			{
				return;
			}

			DebugLog("SharedUI: UpdateTripType");

			if (showLoader)
			{
				_platformUi.ShowLoader(context, "Updating Trip Type");
			}

			bool inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
			var scheduler = inForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

			Task.Run(() => _tripProvider.AssignType(tripId, tripTypeId)).ContinueWith((response) => {

				if (response.IsFaulted)
				{
					inForeground = (SynchronizationContext.Current != null) && _platformUi.IsForeground();
					if ((onCancelled != null) && !inForeground)
					{
						onCancelled();
						return;
					}

					Exception exception = GetActualException(response.Exception);

					// Here a `UserNotAuthenticatedException` gets no special case. Every
					// foreground failure shows the dialog, and `onError` is passed to it as the
					// dialog's callback.
					if (inForeground)
					{
						_platformUi.ShowInformation(context, "Please try again.", "Error While Updating Trip Type", () => {
							onError?.Invoke(exception);
						});
					}
					return;
				}

				onUpdated?.Invoke(response.Result);

			}, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}
	}
}
