/*
 * Drives a map of one asset's movements for a chosen day. Loading runs as a chain of callbacks:
 * coverage points for the date, then trips over a window around it, then one pass that turns each
 * trip's points into a coloured line with start, checkpoint and end markers, and turns leftover
 * points into heartbeat markers. All drawing goes through delegates supplied by the hosting
 * screen. If the last trip is still under way today, a timer keeps refreshing the asset and
 * redraws just that trip, falling back to a full reload once the trip ends or the day changes. The
 * selected date, night mode, current trip and colour position live in fields shared across these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using ToggleActivityIndicator = System.Action<bool>;
using Xamarin.Essentials;
using TripApi = DrataNix.Api.Model.v3.Trip;
using DrataNix.Mobile.Ui.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Ui.Modules
{
	public class AssetDailyCoverageModule : IAssetDailyCoverageModule
	{
		// UI layer -> PCL
		private readonly ISharedUi _sharedUi;
		private readonly IPlatformUi _platformUi;
		// PCL -> UI layer
		private readonly ISettingProvider _settingProvider;
		private readonly ITripProvider _tripProvider;
		// UI layer <- -> UI layer (Module -> parent activity/controller)
		private readonly object _context;
		private readonly Action _onToggleDateArrowVisibility;
		private readonly Action _onRemoveTripOverlays;
		private readonly Action _onRemoveCurrentTripOverlayAndAnnotation;
		private readonly Action<TripMarkerAnnotation> _onAddCurrentTripAnnotationToMap;
		private readonly Action<Polyline, bool> _onAddTripPolylineToMap;
		private readonly Action<List<Coordinate>> _onPanMapToCoordinates;
		private readonly Action<List<TripMarkerAnnotation>> _onAddAnnotationsToMap;
		private readonly Action<Exception> _onLoadingError;
		
		//Data for In-Trip assets 
		private Asset _targetAsset;
		/// <summary>
		/// The trip still under way on today's map, or null; the timer stops itself when this is
		/// null.
		/// </summary>
		private TripApi _currentTrip;
		
		//Data for Coverage/location history
		private DateTime _selectedDateLocal;
		
		//Timer and state for tracking an in-trip asset
		private Timer _inTripAssetTimer;
		private bool _nightModeEnabled;
		/// <summary>
		/// Limits the truncated-trip warning to once per coverage load; reset in
		/// LoadAssetCoverageData.
		/// </summary>
		private bool _hasDisplayedPartialTripWarning;

		/// <summary>
		/// Timer interval in milliseconds, from the setting in seconds times 1000.
		/// </summary>
		private int _inTripRefreshPeriodMs;

		/// <summary>
		/// Not reset between loads, so colours continue cycling from where the previous load
		/// stopped.
		/// </summary>
		private int _tripColorIndex;
		private readonly string[] _tripColorHexStrings = new string[]
		{
			"#007aff", // system blue
			"#ff3b30", // system red
			"#5856d6", // system indigo
			"#ff9500", // system orange
			"#ff2d55", // system pink
			"#af52de"  // system purple
    	};
   		/// <summary>
   		/// Used only for the trip in progress and absent from the cycling list, so it never matches
   		/// a finished trip's colour.
   		/// </summary>
   		private const string _inTripColorHexString = "#34c759"; // system green
		/// <summary>
		/// A 50 m radius, used both to merge start and end markers and to group heartbeat points.
		/// </summary>
		private const float _heartbeatMarkerRadiusThresholdKm = 0.05f;

		#region Constructor
		public AssetDailyCoverageModule(
						object context,
						Asset targetAsset,
						ISharedUi sharedUi,
						IPlatformUi platformUi,
						ISettingProvider settingProvider,
						ITripProvider tripProvider,
						Action onToggleDateArrowVisibility,
						Action onRemoveTripOverlays,
						Action<List<TripMarkerAnnotation>> onAddAnnotationsToMap,
						Action<List<Coordinate>> onPanMapToCoordinates,
						Action<Polyline, bool> onAddTripPolylineToMap,
						Action onRemoveCurrentTripOverlayAndAnnotation,
						Action<TripMarkerAnnotation> onAddCurrentTripAnnotationToMap,
						Action<Exception> onLoadingError)
		{
			_context = context;
			_targetAsset = targetAsset;
			_sharedUi = sharedUi;
			_platformUi = platformUi;
			_settingProvider = settingProvider;
			_tripProvider = tripProvider;
			_onToggleDateArrowVisibility = onToggleDateArrowVisibility;
			_onRemoveTripOverlays = onRemoveTripOverlays;
			_onAddAnnotationsToMap = onAddAnnotationsToMap;
			_onPanMapToCoordinates = onPanMapToCoordinates;
			_onAddTripPolylineToMap = onAddTripPolylineToMap;
			_onRemoveCurrentTripOverlayAndAnnotation = onRemoveCurrentTripOverlayAndAnnotation;
			_onAddCurrentTripAnnotationToMap = onAddCurrentTripAnnotationToMap;
			_onLoadingError = onLoadingError;

			// Any failure reading the setting falls back to 10 seconds.
			try { _inTripRefreshPeriodMs = _settingProvider.GetDefaultSelectedAssetRefreshPeriod() * 1000; }
			catch { _inTripRefreshPeriodMs = 10 * 1000; } // Default value
		}
		#endregion

		#region Public Functions
		/// <summary>
		/// Entry point, and also the full reload the timer falls back on. Trip overlays are cleared
		/// before the asset check, so the map is emptied even when loading then fails.
		/// </summary>
		public void LoadAssetCoverageData(DateTime localDate, bool nightModeEnabled) // Assumes only one date selected
		{
			_selectedDateLocal = localDate;
			_nightModeEnabled = nightModeEnabled;
			_hasDisplayedPartialTripWarning = false;

			_onToggleDateArrowVisibility?.Invoke();
			_onRemoveTripOverlays?.Invoke();

			if (_targetAsset == null)
			{
				_onLoadingError?.Invoke(new Exception("DailyCoverage: Target asset is null"));
				return;
			}

			// Forces a refresh while the asset is in a trip; results continue in
			// LoadAssetDailyCoveragePoints_onLoaded.
			_sharedUi.LoadAssetDailyCoveragePoints(
				context: _context,
				isOnline: Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet,
				assetId: _targetAsset.Id,
				dateLocal: _selectedDateLocal,
				nightMode: nightModeEnabled,
				onError: _onLoadingError,
				onLoaded: (pointsAndTruncationState) => LoadAssetDailyCoveragePoints_onLoaded(pointsAndTruncationState, nightModeEnabled),
				forceRefresh: _targetAsset.InTrip ?? false);
		}

		/// <summary>
		/// Does nothing when no timer has been created yet.
		/// </summary>
		public void StopInTripAssetTimer()
			=> _inTripAssetTimer?.Stop();
		#endregion

		#region Event response functions
		/// <summary>
		/// Second step: stops with an error for a missing asset or with a toast for an empty point
		/// set, otherwise requests trips. Each point array is read with index 0 as data id, 1 and 2
		/// as latitude and longitude, and 3 as a tick count; the bool flags truncation.
		/// </summary>
		private void LoadAssetDailyCoveragePoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState, bool nightModeEnabled)
		{
			_platformUi.HideLoader();
			if (_targetAsset == null)
			{
				_onLoadingError?.Invoke(new Exception("DailyCoverage: Target asset is null"));
				return;
			}
			else if (pointsAndTruncationState.Key == null || pointsAndTruncationState.Key.Length == 0)
			{
				_platformUi.ShowToast(_context, "No coverage data for this date");
				return;
			}

			// Load trips
			var fromDateTimeUtc = _selectedDateLocal.Date.ToUniversalTime().AddDays(-1);
			// For a selected local day D, the window runs in UTC from D-1 to D+2, three days. An
			// end past now is pulled back to now, or to 30 seconds ago when the asset is not in a
			// trip.
			var toDateTimeUtc = _selectedDateLocal.Date.ToUniversalTime().AddDays(2);
			if (toDateTimeUtc > DateTime.UtcNow)
				toDateTimeUtc = _targetAsset.InTrip ?? false
								? DateTime.UtcNow
								: DateTime.UtcNow.AddSeconds(-30);

			// Night mode shifts both ends 12 hours later.
			_sharedUi.LoadAssetTrips(
				context: _context,
				isOnline: Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet,
				assetId: _targetAsset.Id,
				startDateUtc: nightModeEnabled ? fromDateTimeUtc.AddHours(12) : fromDateTimeUtc,
				endDateUtc: nightModeEnabled ? toDateTimeUtc.AddHours(12) : toDateTimeUtc,
				forceRefresh: _targetAsset.InTrip ?? false,
				onError: _onLoadingError,
				onLoaded: (trips) => LoadAssetTrips_onLoaded(trips, pointsAndTruncationState));
		}

		/// <summary>
		/// Third step: builds every line and marker for the day, then hands them to the map in one
		/// batch.
		/// </summary>
		private void LoadAssetTrips_onLoaded(List<TripApi> trips, KeyValuePair<double[][], bool> pointsAndTruncationState)
		{
			_platformUi.HideLoader();

			var pointCoordinatesList = pointsAndTruncationState.Key?.ToList();

			var mapCoordinates = new List<Coordinate>();
			var annotations = new List<TripMarkerAnnotation>();

			foreach (var trip in trips)
			{
				// A trip owns the points whose data id lies within its start and end ids.
				// RemoveAll matches those same array instances, so afterwards only points outside
				// every trip remain for heartbeats.
				var tripPoints = pointCoordinatesList.Where(p => p[0] >= trip.StartDataId && p[0] <= trip.EndDataId)?.ToArray();
				pointCoordinatesList.RemoveAll(p => tripPoints.Contains(p));

				// Index 3 holds a tick count, later turned into DateTime values.
				var tripPointTimesUtc = tripPoints.Select(p => p[3])?.ToList();
				var polylineCoordinates = new List<Coordinate>() { };

				foreach (var point in tripPoints)
					polylineCoordinates.Add(new Coordinate(point[1], point[2]));

				// A trip with no points in this day's data gets no line, no marker and no colour
				// slot.
				if (polylineCoordinates.Count == 0)
					continue;

				mapCoordinates.AddRange(polylineCoordinates);

				// Wraps after the sixth colour: an index of 6 goes back to 0 before use.
				if (_tripColorIndex >= _tripColorHexStrings.Length)
					_tripColorIndex = 0;

				var tripColorHexString = _tripColorHexStrings[_tripColorIndex++];
				// A trip counts as in progress only when the asset is in a trip, the selected date
				// is today and the trip has no end time. Because _currentTrip is rewritten for
				// each drawn trip, only the last drawn trip decides it.
				var isLastTrip = (_targetAsset?.InTrip ?? false) && _selectedDateLocal.Date == DateTime.Now.Date && trip.EndTimeUtc == null;

				// Trip line
				_currentTrip = isLastTrip ? trip : null;
				// The bool tells the map whether this line belongs to the trip in progress.
				_onAddTripPolylineToMap?.Invoke(new Polyline(polylineCoordinates, isLastTrip ? _inTripColorHexString : tripColorHexString), isLastTrip);

				// Trip annotation
				var currentLastAnnotation = annotations.LastOrDefault();
				// When a marker already exists, the last one is replaced by a checkpoint at this
				// trip's first point. The checkpoint arrives at that marker's end time and departs
				// at this trip's first point time.
				if (currentLastAnnotation != null)
				{
					annotations.Remove(currentLastAnnotation);
					annotations.Add(new CheckpointTripMarkerAnnotation(
						polylineCoordinates.FirstOrDefault(),
						currentLastAnnotation.EndDateTimeUtc,
						new DateTime((long)tripPointTimesUtc.FirstOrDefault())));
				}
				else annotations.Add(new StartTripMarkerAnnotation(
								polylineCoordinates.FirstOrDefault(),
								new DateTime((long)tripPointTimesUtc.FirstOrDefault())));

				// A trip in progress gets a live position marker and starts the refresh timer
				// instead of getting an end marker.
				if (isLastTrip)
				{
					var newCurrentTripAnnotation = new CurrentTripMarkerAnnotation(
							_targetAsset?.IconName,
							polylineCoordinates.LastOrDefault(),
							new DateTime((long)tripPointTimesUtc.LastOrDefault()));
					_onAddCurrentTripAnnotationToMap?.Invoke(newCurrentTripAnnotation);
					StartInTripAssetTimer();
				}
				else annotations.Add(new EndTripMarkerAnnotation(
								polylineCoordinates.LastOrDefault(),
								new DateTime((long)tripPointTimesUtc.LastOrDefault())));
			}

			// Coincide overlapping start/end annotations
			var firstAnnotation = annotations.FirstOrDefault();
			// The first marker is the day's first start; when it lies within 50 m of the last
			// marker, both become one start-and-end marker at their midpoint, added at the end of
			// the list.
			var lastAnnotation = annotations.LastOrDefault();

			if (firstAnnotation?.Coordinate != null && lastAnnotation?.Coordinate != null)
			{
				// Comparing start times keeps a lone marker from being merged with itself.
				if (firstAnnotation?.StartDateTimeUtc != lastAnnotation?.StartDateTimeUtc
					&& UnitConverters.CoordinatesToKilometers(firstAnnotation.Coordinate.Latitude, firstAnnotation.Coordinate.Longitude,
																lastAnnotation.Coordinate.Latitude, lastAnnotation.Coordinate.Longitude) < _heartbeatMarkerRadiusThresholdKm)
				{
					annotations.Remove(firstAnnotation);
					annotations.Remove(lastAnnotation);
					var middleCoordinate = new Coordinate((firstAnnotation.Coordinate.Latitude + lastAnnotation.Coordinate.Latitude) / 2,
															(firstAnnotation.Coordinate.Longitude + lastAnnotation.Coordinate.Longitude) / 2);
					annotations.Add(new StartAndEndTripMarkerAnnotation(
									middleCoordinate,
									firstAnnotation.StartDateTimeUtc,
									lastAnnotation.EndDateTimeUtc));
				}
			}

			// Remaining annotations
			pointCoordinatesList = pointCoordinatesList
				.OrderByDescending(p => p[0])?
				.ToList();

			// Points left after the trips, newest data id first. The array is a snapshot, so the
			// list can shrink during the loop.
			var pointEntries = pointCoordinatesList?.ToArray();
			for (int i = 0; i < pointEntries.Length; i++)
			{
				// A point already claimed as a neighbour of an earlier point is gone from the list
				// and skipped.
				if (!pointCoordinatesList.Remove(pointEntries[i]))
					continue;

				var pointLat = pointEntries[i][1];
				var pointLon = pointEntries[i][2];

				// Checks all markers so far, including heartbeats added earlier in this loop.
				var annotationNearHashsetPoint = annotations.FirstOrDefault(a =>
					UnitConverters.CoordinatesToKilometers(pointLat, pointLon, a.Coordinate.Latitude, a.Coordinate.Longitude) < _heartbeatMarkerRadiusThresholdKm);

				// The last argument is true only when no marker lies within 50 m.
				annotations.Add(new HeartbeatTripMarkerAnnotation(
									new Coordinate(pointLat, pointLon),
									new DateTime((long)pointEntries[i][3]),
									annotationNearHashsetPoint == null));

				// A point with no marker nearby leads its own group. Only it joins the pan list,
				// and every remaining point within 50 m is added with false and removed from the
				// list.
				if (annotationNearHashsetPoint == null)
				{
					mapCoordinates.Add(new Coordinate(pointLat, pointLon));

					foreach (var nearbyPoint in pointCoordinatesList.Where(p => UnitConverters.CoordinatesToKilometers(pointLat, pointLon, p[1], p[2]) < _heartbeatMarkerRadiusThresholdKm)?.ToList())
					{
						annotations.Add(new HeartbeatTripMarkerAnnotation(
											new Coordinate(nearbyPoint[1], nearbyPoint[2]),
											new DateTime((long)nearbyPoint[3]),
											false));
						pointCoordinatesList.Remove(nearbyPoint);
					}
				}
			}

			// Markers are added before the map pans to cover every trip point and group leader.
			_onAddAnnotationsToMap?.Invoke(annotations);
			_onPanMapToCoordinates?.Invoke(mapCoordinates);

			// The history truncation notice appears on every load, unlike the trip notice.
			if (pointsAndTruncationState.Value)
				_platformUi.ShowInformation(_context,
					"Asset history contains too many points for concurrent display and has been truncated", "Partial history displayed");
		}

		/// <summary>
		/// Replaces any running timer; System.Timers raises Elapsed on a thread-pool thread.
		/// </summary>
		private void StartInTripAssetTimer()
		{
			StopInTripAssetTimer();
			_inTripAssetTimer = new Timer()
			{
				Enabled = true,
				Interval = _inTripRefreshPeriodMs
			};
			_inTripAssetTimer.Elapsed += TripAssetTimer_onElapsed;
			_inTripAssetTimer.Start();
		}

		/// <summary>
		/// Each tick stops the timer when there is no asset or no trip in progress, otherwise
		/// refreshes the asset; a load error also stops it.
		/// </summary>
		private void TripAssetTimer_onElapsed(object sender, ElapsedEventArgs e)
		{
			if (_targetAsset == null || _currentTrip == null)
			{
				StopInTripAssetTimer();
				return;
			}

			_sharedUi.LoadDetailedAsset(_context,
									Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet,
									_targetAsset.Id,
									true,
									ex => StopInTripAssetTimer(),
									LoadDetailedAsset_onLoaded);
		}

		private void LoadDetailedAsset_onLoaded(AssetDetailed assetDetailed)
		{
			// Reads the asset back from the provider, so this module and later screens share the
			// same instance.
			_tripProvider.SetTargetAsset(assetDetailed); // Overwrite the target asset so when the user navigates back and forth, it's up-to-date 
			_targetAsset = _tripProvider.GetTargetAsset();

			// Once the asset leaves its trip or the selected date is no longer today, the timer
			// stops and the whole day reloads, redrawing every trip.
			if (!(assetDetailed?.InTrip ?? false) || _selectedDateLocal.Date != DateTime.Now.Date)
			{
				// Deviation: clear overlays, refresh asset history details, and end the asset update timer
				StopInTripAssetTimer();
				LoadAssetCoverageData(_selectedDateLocal, _nightModeEnabled);
				return;
			}

			// Otherwise only the current trip's points are fetched.
			_sharedUi.LoadTripPoints(
				_context,
				Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet,
				_currentTrip.TripId,
				null,
				LoadTripPoints_onLoaded);
		}

		/// <summary>
		/// Redraws the trip in progress. Here indexes 0 and 1 of each point are read as latitude
		/// and longitude.
		/// </summary>
		private void LoadTripPoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState)
		{
			_platformUi.HideLoader();
			var coordinates = new List<Coordinate>();
			foreach (var pointCoordinate in pointsAndTruncationState.Key)
			{
				coordinates.Add(new Coordinate(pointCoordinate[0], pointCoordinate[1]));
			}

			if (coordinates.Count == 0)
				return; // Ignore this update, no new points recieved/the asset hasn't sent new points since the last update call.

			var responseTrackPolyline = new Polyline(coordinates, _inTripColorHexString);
			// The marker time comes from the asset's last connection, not from the last point.
			var currentTripMarkerAnnotation = new CurrentTripMarkerAnnotation(_targetAsset?.IconName, coordinates.LastOrDefault(), _targetAsset.LastConnectedUtc);

			// The old line and marker are removed before new ones are added, so the trip is not
			// drawn twice.
			_onRemoveCurrentTripOverlayAndAnnotation?.Invoke();
			_onAddCurrentTripAnnotationToMap?.Invoke(currentTripMarkerAnnotation);
			_onAddTripPolylineToMap?.Invoke(responseTrackPolyline, true);

			// Shown at most once per coverage load.
			if (pointsAndTruncationState.Value && !_hasDisplayedPartialTripWarning)
			{
				_platformUi.ShowInformation(_context,
					"Trip contains too many points for concurrent display and has been truncated", "Partial trip display");
				_hasDisplayedPartialTripWarning = true;
			}
		}
		#endregion
	}
}
