/*
 * Runs the shared user-facing steps for organisation info, favourites, movement alerts, recovery
 * mode, immobilisation and asset expenses. Each asynchronous method follows the same sequence: a
 * connectivity gate through _platformUi, an optional confirmation dialog and loader, a provider
 * call on the thread pool, and a continuation that reports the outcome through the caller's
 * callbacks. Before the call, each method picks a scheduler: the UI synchronization context when
 * one exists and the app is in the foreground, otherwise the current scheduler. Failures are
 * unwrapped with GetActualException and shown as dialogs only while in the foreground. Favourites
 * are handled synchronously on the calling thread.
 */
using DrataNix.Api.Model;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZXing;
using ZXing.QrCode;

namespace DrataNix.Mobile.Ui
{
    public partial class SharedUi : ISharedUi
    {
        /// <summary>
        /// Loads the current organisation's info through _organisationProvider, applies
        /// organisation-dependent setup, and may chain a checklist load before reporting success.
        /// showLoader defaults to false here, unlike the expense methods.
        /// </summary>
        public void LoadCurrentOrganisationInfo(object context, bool isOnline, int organisationId, Action<Exception> onError, Action<OrganisationInfo> onSuccess, Action onCancelled = null, bool forceRefresh = false, bool showLoader = false)
        {
            // When this gate returns true the method exits at once: no loader, no request and no
            // callback of any kind is invoked.
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: LoadCurrentOrganisationInfo");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Organisation Data");


            // TaskScheduler.FromCurrentSynchronizationContext throws when there is no current
            // context, so the null test must come first. In the foreground the continuation is
            // posted back to the UI context, so dialogs and callbacks run there.
            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            // ContinueWith with TaskContinuationOptions.None runs the continuation whether the
            // provider call faulted or succeeded. The branches below therefore decide the outcome
            // from IsFaulted and Result.
            Task.Run(() => _organisationProvider.LoadCurrentOrganisationInfo(organisationId, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    // Re-evaluated because the app may have left the foreground while the request
                    // ran. On a thread-pool continuation the synchronization context is usually
                    // null, which also counts as background.
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    // When the caller supplied onCancelled and the app is in the background, the
                    // failure is reported as a cancellation, and onError is not called.
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        // An authentication failure skips the retry dialog and goes straight to
                        // onError, so the caller decides how to handle the expired session.
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        // Other foreground failures show a dialog first, and onError fires only
                        // from that dialog's callback.
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Organisation Info", () => onError?.Invoke(exception));
                        return;
                    }
                    // In the background no dialog can be shown, so the unwrapped exception goes
                    // directly to onError.
                    onError?.Invoke(exception);
                    return;
                }
                else
                {
                    // A successful task with a null result is turned into an error with a
                    // synthetic exception. Unlike the faulted path, onCancelled is never consulted
                    // here.
                    if (response.Result == null)
                    {
                        inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (inForeground)
                        {
                            _platformUi.ShowInformation(context, "Please try again.", "Error While Loading Organisation Info", () => onError?.Invoke(new Exception("Organisation info request returned null")));
                            return;
                        }
                        onError?.Invoke(new Exception("Organisation info request returned null"));
                        return;
                    }
                    else
                    {
                        // When the organisation has neither department nor project functionality,
                        // the asset filter is reset by passing null with true.
                        if (!_organisationProvider.HasDepartmentFunctionality() && !_organisationProvider.HasProjectFunctionality())
                            _assetFilterProvider.SetAssetFilter(null, true);

                        // For users who can complete checklists, success is delayed until
                        // checklists for the result's template version have loaded. The checklist
                        // list is discarded and the organisation info is passed on. onSuccess is
                        // invoked without a null check on this path, so it must be supplied.
                        // Checklist errors and cancellation go to the same onError and
                        // onCancelled.
                        if (_userProvider.CanCompleteChecklists())
                        {
                            LoadChecklists(context,
                                isOnline,
                                response.Result.Versions.ChecklistTemplateVersion,
                                showLoader: false,
                                onError: onError,
                                onLoaded: (checklists) => onSuccess.Invoke(response.Result),
                                onCancelled: onCancelled,
                                forceRefresh: false);
                        }
                        else
                        {
                            // Users without checklist rights get the organisation info
                            // immediately, with no further request.
                            onSuccess?.Invoke(response.Result);
                        }
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Toggles an asset's favourite status synchronously, with no connectivity check and no
        /// background task.
        /// </summary>
        public void SetFavourite(object context, int assetId, Action<bool> onSet, Action onCancelled = null)
        {
            // A null result means the asset is not yet a favourite, which selects the add branch;
            // anything else selects removal.
            var favourite = _favouriteProvider.Load(assetId);

            if (favourite == null)
            {
                var result = _favouriteProvider.Save(assetId);
                // On a failed save a toast is shown and the method returns, so onSet is not
                // invoked.
                if (!result)
                {
                    _platformUi.ShowToast(context, "Unable To Add Asset To Favourites");
                    return;
                }

                _platformUi.ShowToast(context, "Asset Added To Favourites");
            }
            else
            {
                var result = _favouriteProvider.Delete(assetId);
                if (!result)
                {
                    _platformUi.ShowToast(context, "Unable To Remove Asset From Favourites");
                    return;
                }

                _platformUi.ShowToast(context, "Asset Removed From Favourites");
            }

            // Reports the new state: true after an add (no favourite existed before), false after
            // a removal. onSet is invoked without a null check, so it must be non-null.
            onSet.Invoke(favourite == null);
        }

        /// <summary>
        /// Here the connectivity gate runs before the confirmation dialog, and all the work sits in
        /// the dialog's callback. While the device is on a trip the dialog explains that the alert
        /// is deferred; otherwise the message is null.
        /// </summary>
        public void SetMovementAlert(object context, bool isOnline, bool inTrip, Action<Exception> onError, Action<bool> onSet, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            _platformUi.ShowConfirmation(context,
                inTrip ? "Alert will be set when device ends trip" : null,
                "Set Movement Alert?",
                () =>
                {
                    DebugLog("SharedUI: SetMovementAlert");
                    _platformUi.ShowLoader(context, "Setting Movement Alert");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // The provider call takes no asset id and returns nothing, so completing
                    // without a fault is the only success signal.
                    Task.Run(() => { _assetProvider.SetMovementAlert(); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            // From here on, a background failure always goes to onError;
                            // onCancelled is accepted by this method but never consulted.
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Set Movement Alert", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // true reports that the alert is now set.
                            onSet?.Invoke(true);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Follows the SetMovementAlert sequence with a fixed prompt and no trip note. Success
        /// reports false, meaning no alert is set any more.
        /// </summary>
        public void RemoveMovementAlert(object context, bool isOnline, Action<Exception> onError, Action<bool> onRemoved, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            _platformUi.ShowConfirmation(context,
                null,
                "Remove Movement Alert?",
                () =>
                {
                    DebugLog("SharedUI: RemoveMovementAlert");
                    _platformUi.ShowLoader(context, "Removing Movement Alert");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // The provider call is void, so the continuation only distinguishes faulted
                    // from completed.
                    Task.Run(() => { _assetProvider.RemoveMovementAlert(); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Remove Movement Alert", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // false reflects the alert's new, removed state.
                            onRemoved?.Invoke(false);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Shows the computed expiry moment in the confirmation text, then asks the asset provider
        /// to enter recovery mode. Unlike the movement-alert methods, the connectivity gate runs
        /// only after the dialog invokes its callback.
        /// </summary>
        public void EnterRecoveryMode(object context, bool isOnline, Action<Exception> onError, Action<bool> onEntered, uint? expiryTimeSeconds, Action onCancelled = null)
        {
            var source = DateTime.Now;
            // DateTime.Now is local time, hence the "(local time)" label. For example, 86400
            // seconds requested at 09:30 shows 09:30 the next day, and null is treated as 0, so
            // the current time is shown.
            var expiryTime = source.AddSeconds(expiryTimeSeconds ?? 0);
            _platformUi.ShowConfirmation(context,
                "Expiry Date: " + expiryTime.ToShortDateString() + " " + expiryTime.ToShortTimeString() + " (local time)" + "\n\nNote: This will increase battery and data usage",
                "Enter Recovery Mode?",
                () =>
                {
                    // Checked inside the callback, so a connectivity change while the dialog was
                    // open is caught before anything is sent.
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: EnterRecoveryMode");
                    _platformUi.ShowLoader(context, "Entering Recovery Mode");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // The raw nullable seconds value is forwarded, not the computed local date,
                    // which is used only for display.
                    Task.Run(() => { _assetProvider.EnterRecoveryMode(expiryTimeSeconds); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Enter Recovery Mode", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // true reports that the asset is now in recovery mode.
                            onEntered?.Invoke(true);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Confirms with a fixed prompt, then asks the asset provider to leave recovery mode,
        /// gating on connectivity only after the dialog's callback runs.
        /// </summary>
        public void LeaveRecoveryMode(object context, bool isOnline, Action<Exception> onError, Action<bool> onLeft, Action onCancelled = null)
        {
            _platformUi.ShowConfirmation(context,
                null,
                "Leave Recovery Mode?",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: LeaveRecoveryMode");
                    _platformUi.ShowLoader(context, "Leaving Recovery Mode");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    Task.Run(() => { _assetProvider.LeaveRecoveryMode(); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Leave Recovery Mode", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // false reports that recovery mode is now off.
                            onLeft?.Invoke(false);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Asks for confirmation, noting that the device only picks up the change on its next
        /// network connection, then requests immobiliser activation through the asset provider.
        /// </summary>
        public void ActivateImmobiliser(object context, bool isOnline, Action<Exception> onError, Action<bool> onActivated, Action onCancelled = null)
        {
            _platformUi.ShowConfirmation(context,
                "Immobilisation is currently off. Turn on? \n\nNote: Device will only receive immobilisation message on next network connection",
                "Immobilise Asset",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: ActivateImmobiliser");
                    _platformUi.ShowLoader(context, "Activating Immobiliser");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // No result is returned; a task that completes without a fault is treated as a
                    // successful activation.
                    Task.Run(() => { _assetProvider.ActivateImmobiliser(); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Activate Immobiliser", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // true reports the immobiliser as activated.
                            onActivated?.Invoke(true);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Mirrors ActivateImmobiliser with a prompt for switching off an active or pending
        /// immobilisation, sharing the same dialog title.
        /// </summary>
        public void DeactivateImmobiliser(object context, bool isOnline, Action<Exception> onError, Action<bool> onDeactivated, Action onCancelled = null)
        {
            _platformUi.ShowConfirmation(context,
                "Immobilisation is currently activated or pending. Turn off?",
                "Immobilise Asset",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: DeactivateImmobiliser");
                    _platformUi.ShowLoader(context, "Deactivating Immobiliser");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    Task.Run(() => { _assetProvider.DeactivateImmobiliser(); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Deactivate Immobiliser", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // false reports the immobiliser as deactivated.
                            onDeactivated?.Invoke(false);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Schedules immobilisation to become active or inactive after a delay. setActive selects
        /// every label ("Start"/"End", "Active"/"Inactive", "set"/"clear"), and success calls the
        /// parameterless onEntered.
        /// </summary>
        public void SetScheduledImmobilisation(object context, bool isOnline, bool setActive, Action<Exception> onError, Action onEntered, uint? secondsToScheduledStart, Action onCancelled = null)
        {
            var source = DateTime.Now;
            // The displayed date is now plus the delay, in local time. For example, setActive true
            // with 7200 at 10:00 shows an immobilisation start date of 12:00 the same day; null
            // shows the current time.
            var expiryTime = source.AddSeconds(secondsToScheduledStart ?? 0);
            _platformUi.ShowConfirmation(context,
                "Immobilisation " + (setActive ? "Start" : "End") + " Date: " + expiryTime.ToShortDateString() + " " + expiryTime.ToShortTimeString() + "\n\nNote: Device will only receive immobilisation message on next network connection",
                "Schedule Immobilisation " + (setActive ? "Active" : "Inactive") + "?",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: Scheduled immobilisation " + (setActive ? "set" : "clear"));
                    _platformUi.ShowLoader(context, "Setting " + (setActive ? "Active" : "Inactive") + " Scheduled Immobilisation");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // Both the flag and the raw nullable delay are forwarded; the computed date is
                    // used only in the dialog text.
                    Task.Run(() => { _assetProvider.SetScheduledImmobilisation(setActive, secondsToScheduledStart); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To setup Scheduled Immobilisation " + (setActive ? "Active" : "Inactive"), () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // onEntered takes no arguments, so success carries no state back to
                            // the caller.
                            onEntered?.Invoke();
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Activates or deactivates immobilisation for a duration. The dialog states the raw
        /// seconds count rather than a date, so 600 with setActive true reads "Activate timed
        /// immobilisation for 600 seconds?".
        /// </summary>
        public void SetTimedImmobilisation(object context, bool isOnline, bool setActive, Action<Exception> onError, Action<bool> onActivated, uint? secondsToImmobiliseEnd, Action onCancelled = null)
        {
            _platformUi.ShowConfirmation(context,
                $"{(setActive ? "Activate" : "Deactivate")} timed immobilisation for {secondsToImmobiliseEnd} seconds? \n\nNote: Device will only receive immobilisation message on next network connection",
                "Timed Immobilise",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: " + (setActive ? "Activate" : "Deactivate") + "TimedImmobilision");
                    _platformUi.ShowLoader(context, (setActive ? "Activate" : "Deactivate") + " Timed Immobilisation");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // The same flag and duration shown in the dialog are passed unchanged to the
                    // asset provider.
                    Task.Run(() => { _assetProvider.SetTimedImmobilisation(setActive, secondsToImmobiliseEnd); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To " + (setActive ? "Activate" : "Deactivate") + " Timed Immobilsation", () => onError?.Invoke(exception));
                                return;
                            }
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            // Echoes setActive, so the caller receives true after activating and
                            // false after deactivating.
                            onActivated?.Invoke(setActive);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Loads all favourites synchronously on the calling thread, with no connectivity gate or
        /// loader.
        /// </summary>
        public void LoadFavourites(object context, Action<Exception> onError, Action<List<Favourite>> onSuccess, Action onCancelled = null)
        {
            try
            {
                var favourites = _favouriteProvider.LoadAll();
                // onSuccess runs inside the try block, so an exception thrown by the callback
                // itself is also caught and reported through the error dialog.
                onSuccess.Invoke(favourites);
            }
            catch (Exception exception)
            {
                // The dialog shows the unwrapped exception's message, but onError receives the
                // original caught exception, and only after the dialog's callback fires.
                _platformUi.ShowInformation(context, GetActualException(exception).Message, "Error While Getting Favourites", () => onError?.Invoke(exception));
            }
        }

        /// <summary>
        /// Loads an asset's expenses between the two UTC bounds for the authenticated user. It uses
        /// the same gate, scheduler choice and error routing as the organisation load; showLoader
        /// defaults to true here.
        /// </summary>
        public void LoadAssetExpenses(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, Action<Exception> onError, Action<List<AssetExpense>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: LoadAssetExpenses");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Asset Expenses");


            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            // GetAuthenticatedUser is evaluated inside Task.Run, so a failure to obtain the user
            // faults the task and follows the error path below rather than throwing to the caller.
            Task
                .Run(() => _assetExpenseProvider.LoadForAsset(assetId, _userProvider.GetAuthenticatedUser().Id, startDateUtc, endDateUtc, forceRefresh))
                .ContinueWith((response) =>
                {
                    if (response.IsFaulted)
                    {
                        inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        // As in the organisation load, a background failure becomes onCancelled
                        // when that callback was supplied.
                        if (onCancelled != null && !inForeground)
                        {
                            onCancelled.Invoke();
                            return;
                        }
                        var exception = GetActualException(response.Exception);
                        if (inForeground)
                        {
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                                return;
                            }
                            _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Expenses", () => onError?.Invoke(exception));
                            return;
                        }
                        onError?.Invoke(exception);
                    }
                    else
                    {
                        // The list is forwarded as returned. Unlike the organisation load, it is
                        // not checked for null here.
                        onLoaded?.Invoke(response.Result);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Sends a new expense through the expense provider and reports the provider's boolean
        /// result.
        /// </summary>
        public void CaptureAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onCaptured, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: CaptureAssetExpense");

            if (showLoader)
                _platformUi.ShowLoader(context, "Capturing Asset Expense");


            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task
                .Run(() => _assetExpenseProvider.CaptureExpense(assetExpense))
                .ContinueWith((response) =>
                {
                    if (response.IsFaulted)
                    {
                        inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (onCancelled != null && !inForeground)
                        {
                            onCancelled.Invoke();
                            return;
                        }
                        var exception = GetActualException(response.Exception);
                        if (inForeground)
                        {
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                                return;
                            }
                            _platformUi.ShowInformation(context, "Please try again.", "Unable To Capture Asset Expense", () => onError?.Invoke(exception));
                            return;
                        }
                        onError?.Invoke(exception);
                    }
                    else
                    {
                        // A false result from the provider arrives here as a normal completion,
                        // not through onError; only thrown exceptions take the error path.
                        onCaptured?.Invoke(response.Result);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Sends an edited expense through the expense provider, using the same gate, loader and
        /// error routing as CaptureAssetExpense.
        /// </summary>
        public void UpdateAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: UpdateAssetExpense");

            if (showLoader)
                _platformUi.ShowLoader(context, "Updating Asset Expense");


            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task
                .Run(() => _assetExpenseProvider.UpdateExpense(assetExpense))
                .ContinueWith((response) =>
                {
                    if (response.IsFaulted)
                    {
                        inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (onCancelled != null && !inForeground)
                        {
                            onCancelled.Invoke();
                            return;
                        }
                        var exception = GetActualException(response.Exception);
                        if (inForeground)
                        {
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                                return;
                            }
                            _platformUi.ShowInformation(context, "Please try again.", "Unable To Update Asset Expense", () => onError?.Invoke(exception));
                            return;
                        }
                        onError?.Invoke(exception);
                    }
                    else
                    {
                        // The provider's boolean is passed on unchanged, so the caller must check
                        // it to tell whether the update took effect.
                        onUpdated?.Invoke(response.Result);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Deletes the given expense through the expense provider, with the same connectivity gate,
        /// scheduler choice and cancellation handling as the other expense methods.
        /// </summary>
        public void DeleteAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onDeleted, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: DeleteAssetExpense");

            if (showLoader)
                _platformUi.ShowLoader(context, "Deleting Asset Expense");


            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task
                .Run(() => _assetExpenseProvider.DeleteExpense(assetExpense))
                .ContinueWith((response) =>
                {
                    if (response.IsFaulted)
                    {
                        inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (onCancelled != null && !inForeground)
                        {
                            onCancelled.Invoke();
                            return;
                        }
                        var exception = GetActualException(response.Exception);
                        if (inForeground)
                        {
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                                return;
                            }
                            _platformUi.ShowInformation(context, "Please try again.", "Unable To Delete Asset Expense", () => onError?.Invoke(exception));
                            return;
                        }
                        onError?.Invoke(exception);
                    }
                    else
                    {
                        // The provider's boolean result is forwarded as is; a false value is not
                        // turned into an error.
                        onDeleted?.Invoke(response.Result);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }
    }
}
