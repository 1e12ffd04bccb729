/*
 * Shows one asset's trips for a single day on a Google map, with a collapsible point history list
 * below it. OnCreate builds an AssetDailyCoverageModule and hands it callbacks; the module loads
 * data and calls back to clear overlays, draw polylines and markers, pan the camera and report
 * errors. Every drawn polyline and marker is kept, paired with its annotation, so that reloads can
 * remove them and selection can redraw them. The day arrows, the date picker and the night shift
 * toggle all go through LoadAssetCoverageData, which records the date before asking the module.
 * Each change to the markers rebuilds the history list from the annotations' entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Animation;
using Android.App;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui.Model;
using DrataNix.Mobile.Ui.Modules;
using AndroidX.AppCompat.Widget;
using Xamarin.Essentials;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Polyline = Android.Gms.Maps.Model.Polyline;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public partial class AssetDailyCoverageActivity : BaseActivity,
        IOnMapReadyCallback, GoogleMap.IOnMapLoadedCallback, DatePickerDialog.IOnDateSetListener, GoogleMap.IOnMarkerClickListener, GoogleMap.IOnMapClickListener, View.IOnClickListener
    {
        /// <summary>
        /// Created in OnCreate with the callbacks below. Its in-trip timer is stopped on pause and
        /// on back.
        /// </summary>
        private IAssetDailyCoverageModule _assetDailyCoverageModule;

        private Toolbar _toolbar;
        private Toolbar _tlbBottomToolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtAssetName;
        private ImageButton _btnToolbarRightItem;
        private ImageButton _btnLeftArrow;
        private ImageButton _btnDateSelector;
        private ImageButton _btnNightShift;
        private ImageButton _btnRightArrow;
        private TextView _txtDate;
        private SupportMapFragment _mapFragment;
        private GoogleMap _map;
        private ListView _lstPointHistory;

        /// <summary>
        /// Fetched from TripProvider before the module is built, because the module takes it as an
        /// argument; its Name fills the asset label.
        /// </summary>
        private DrataNix.Mobile.Core.Model.Asset _targetAsset;
        /// <summary>
        /// Local day now on screen. It drives the date label, the right arrow's visibility, the
        /// picker's starting values and the arrow steps.
        /// </summary>
        private DateTime _selectedDateLocal;
        /// <summary>
        /// Marker currently drawn in the selected style, or null. ChangeMarkerSelection sets it,
        /// and each load clears it.
        /// </summary>
        private Marker _selectedMarker;

        /// <summary>
        /// Builds each marker bitmap and returns the vertical anchor that goes with it.
        /// </summary>
        private TripIconRenderer _annotationTripIconRenderer;
        /// <summary>
        /// The same polyline is also added to _tripPolylines, so clearing all overlays removes it
        /// too.
        /// </summary>
        private Polyline _currentTripPolyline;
        /// <summary>
        /// Kept apart from _tripAnnotationsAndMarkers. ChangeMarkerSelection searches only that
        /// list, so this marker is never redrawn as selected.
        /// </summary>
        private KeyValuePair<TripMarkerAnnotation, Marker> _currentTripAnnotationAndMarker;
        /// <summary>
        /// Every polyline drawn since the last clear, so Module_onRemoveTripOverlays can take them
        /// all off the map.
        /// </summary>
        private List<Polyline> _tripPolylines = new List<Polyline>();
        /// <summary>
        /// Pairs whose marker is null are kept when the annotation is not shown on the map, so list
        /// taps can still find the annotation and force a marker.
        /// </summary>
        private List<KeyValuePair<TripMarkerAnnotation, Marker>> _tripAnnotationsAndMarkers = new List<KeyValuePair<TripMarkerAnnotation, Marker>>();

        /// <summary>
        /// Passed to the module on every load; per the toast text, it shifts the day's window to
        /// start at midday.
        /// </summary>
        private bool _isNightModeEnabled;
        /// <summary>
        /// Stops a second picker from opening while one is already shown.
        /// </summary>
        private bool _isDatePickerVisible;

        // List Expansion
        private bool _isPointHistoryListExpanded;
        /// <summary>
        /// Set when a re-render had to collapse an open list, so the list opens again once entries
        /// exist.
        /// </summary>
        private bool _shouldExpandPointHistoryList;
        /// <summary>
        /// True while the list has no entries; taps on the asset name and the menu item are ignored
        /// then.
        /// </summary>
        private bool _shouldPreventPointHistoryListExpansion;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Platform.Init(this, bundle);

            // Must run before the module is constructed, since the module receives the asset.
            _targetAsset = TripProvider.GetTargetAsset();

            // The module drives the map only through these callbacks, so each one must tolerate
            // being called again on every reload.
            _assetDailyCoverageModule = new AssetDailyCoverageModule(
                this,
                _targetAsset,
                SharedUi,
                PlatformUi,
                SettingProvider,
                TripProvider,
                Module_onToggleDateArrowVisisbility,
                Module_onRemoveTripOverlays,
                Module_onAddAnnotationsToMap,
                Module_onPanMapToCoordinates,
                Module_onAddPolylineToMap,
                Module_onRemoveCurrentTripOverlayAndAnnotation,
                Module_onAddCurrentTripAnnotationToMap,
                Module_onLoadingError);

            SetContentView(Resource.Layout.activity_asset_daily_coverage);
            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btnToolbarRightItem);
            
            _txtAssetName = FindViewById<TextView>(Resource.Id.txtAssetName);
            _lstPointHistory = FindViewById<ListView>(Resource.Id.lstPointHistory);

            _lstPointHistory.ItemClick += lstPointHistory_itemClick;

            _txtDate = FindViewById<TextView>(Resource.Id.txtDate);
            _btnLeftArrow = FindViewById<ImageButton>(Resource.Id.btnLeftArrow);
            _btnDateSelector = FindViewById<ImageButton>(Resource.Id.btnDateSelector);
            _btnNightShift = FindViewById<ImageButton>(Resource.Id.btnNightShift);
            _btnRightArrow = FindViewById<ImageButton>(Resource.Id.btnRightArrow);

            // The map arrives asynchronously through GetMapAsync in SetupUi; marker and list
            // handlers assume it is present by the time they run.
            _mapFragment = (SupportMapFragment)SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment);
            _annotationTripIconRenderer = new TripIconRenderer(this);

            // A setup failure shows a dialog whose action logs the exception and then leaves the
            // screen.
            try
            {
                SetupUi();
            }
            catch (Exception ex)
            {
                PlatformUi.ShowInformation(
                    this,
                    "Please try again",
                    "Error While Loading",
                    () =>
                    {
                        LogExceptionAndContinue(ex);
                        OnBackPressed();
                    });
            }
        }

        /// <summary>
        /// Stops the module's timer whenever the screen is left this way, then finishes the
        /// activity.
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            _assetDailyCoverageModule?.StopInTripAssetTimer();
            Finish();
        }

        #region Android Activity Overrides

        protected override void OnResume()
        {
            base.OnResume();

            // Refreshed on each resume, because connectivity may have changed while the screen was
            // hidden.
            SharedUi.ConfigureDispatchStatusIcon(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _btnToolbarRightItem);
        }

        protected override void OnPause()
        {
            base.OnPause();
            _assetDailyCoverageModule?.StopInTripAssetTimer();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar up arrow behaves the same as the back button.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Map Setup/Injected

        /// <summary>
        /// Marker and map click listeners are attached only once the map has loaded. Satellite
        /// imagery applies only for an authenticated user whose default is Satellite; otherwise the
        /// map type is left as it is.
        /// </summary>
        public void OnMapLoaded()
        {
            _map.SetOnMarkerClickListener(this);
            _map.SetOnMapClickListener(this);

            if (UserProvider.IsAuthenticated() && SettingProvider.GetDefaultMapType() == MapTypes.Satellite)
            {
                _map.MapType = GoogleMap.MapTypeSatellite;
            }
        }

        /// <summary>
        /// Clears the old selection before selecting the tapped marker. Returning true consumes the
        /// event, so the map's default marker behaviour does not run.
        /// </summary>
        public bool OnMarkerClick(Marker marker)
        {
            ChangeMarkerSelection(_selectedMarker, false);
            ChangeMarkerSelection(marker, true);
            return true;
        }

        /// <summary>
        /// A tap on empty map clears the selection.
        /// </summary>
        public void OnMapClick(LatLng point)
        {
            ChangeMarkerSelection(_selectedMarker, false);
        }

        #endregion

        #region View Events

        /// <summary>
        /// Registered only on the asset name label, so tapping the name toggles the list just like
        /// the toolbar menu item.
        /// </summary>
        public void OnClick(View v)
        {
            if (_shouldPreventPointHistoryListExpansion) return;

            TogglePointHistoryList(_tlbBottomToolbar.Menu.GetItem(0));
        }

        #endregion

        #region UI/View Logic

        /// <summary>
        /// Wires the toolbar, the date controls and the bottom toolbar, then starts the first load
        /// for today.
        /// </summary>
        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_back, Resource.Color.colorAccent));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _selectedDateLocal = DateTime.Now;

            // The map is requested here, and the first data load is started at the end of this
            // method.
            _mapFragment.GetMapAsync(this);

            _txtToolbarTitle.Text = "Asset Daily Coverage";
            _txtToolbarTitle.Click += (sender, args) =>
            {
                OnBackPressed();
            };

            _tlbBottomToolbar = FindViewById<Toolbar>(Resource.Id.tlbBottomToolbar);
            _tlbBottomToolbar.InflateMenu(Resource.Menu.menu_asset_daily_coverage_point_history_bottom_toolbar);
            _tlbBottomToolbar.MenuItemClick += bottomToolbar_OnMenuItemClick;
            // A down chevron marks the collapsed state; TogglePointHistoryList swaps it for an up
            // chevron.
            _tlbBottomToolbar.Menu.GetItem(0)?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_chevron_down, Resource.Color.colorAccent));

            _txtAssetName.Text = _targetAsset.Name;
            _txtAssetName.SetOnClickListener(this);

            // The list starts collapsed at zero height, which is where the expand animation
            // begins.
            _lstPointHistory.LayoutParameters.Height = 0;

            // No left-arrow icon is used: the right-arrow icon is rotated 180 degrees and tinted.
            _btnLeftArrow.SetImageDrawable(StyleHelper.RotatedDrawableFromResource(this, Resource.Drawable.ic_arrow_right, 180, Resource.Color.colorAccent));
            _btnRightArrow.Click += btnRightArrow_onClick;
            _btnLeftArrow.Click += btnLeftArrow_onClick;
            _btnNightShift.Click += btnNightShift_onClick;
            _btnDateSelector.Click += dateSelector_onClick;
            // Tapping the date text opens the same picker as the calendar button.
            _txtDate.Click += dateSelector_onClick;

            _btnNightShift.TooltipText = "Night Shift (+12h)";
            _btnDateSelector.TooltipText = "Select Date";
            _btnLeftArrow.TooltipText = "Previous Day";
            _btnRightArrow.TooltipText = "Next Day";

            LoadAssetCoverageData(DateTime.Now);
        }

        #endregion

        #region Module Overrides

        /// <summary>
        /// Compares only the date part, so the right arrow hides on today and shows for any earlier
        /// day. This keeps the user from stepping into the future.
        /// </summary>
        private void Module_onToggleDateArrowVisisbility()
        {
            if (_selectedDateLocal.Date == DateTime.Now.Date)
            {
                _btnRightArrow.Visibility = ViewStates.Gone;
            }
            else
            {
                _btnRightArrow.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Clears every trip overlay before a reload. The current-trip polyline goes with
        /// _tripPolylines, and resetting the current pair to default leaves its Key null. The list
        /// is rendered empty afterwards, which collapses and locks it; if it was open,
        /// _shouldExpandPointHistoryList makes it reopen once new annotations arrive.
        /// </summary>
        private void Module_onRemoveTripOverlays()
        {
            foreach (var tripPolyline in _tripPolylines)
            {
                tripPolyline.Remove();
            }

            foreach (var tripAnnotationAndMarker in _tripAnnotationsAndMarkers)
            {
                tripAnnotationAndMarker.Value?.Remove();
            }

            _currentTripAnnotationAndMarker.Value?.Remove();
            _currentTripAnnotationAndMarker = default;

            _tripPolylines = new List<Polyline>();
            _tripAnnotationsAndMarkers = new List<KeyValuePair<TripMarkerAnnotation, Marker>>();

            RenderPointHistoryList();
        }

        /// <summary>
        /// Map changes are posted to the UI thread. ColorHexString must be a format that
        /// Color.ParseColor accepts, such as #RRGGBB. The width is 10 screen pixels.
        /// </summary>
        private void Module_onAddPolylineToMap(DrataNix.Mobile.Ui.Model.Polyline polyline, bool isCurrentTrip)
        {
            RunOnUiThread(() =>
            {
                var polylineOptions = new PolylineOptions()
                    .InvokeColor(Color.ParseColor(polyline.ColorHexString))
                    .InvokeWidth(10)
                    .Visible(true);

                foreach (var coordinates in polyline.Coordinates)
                {
                    polylineOptions.Add(new LatLng(coordinates.Latitude, coordinates.Longitude));
                }

                var mapPolyline = _map.AddPolyline(polylineOptions);

                if (isCurrentTrip)
                {
                    _currentTripPolyline = mapPolyline;
                }

                _tripPolylines.Add(mapPolyline);
            });
        }

        /// <summary>
        /// Sorted ascending by DisplayPriority, so markers are added in priority order; each one's
        /// z-index comes from the same value. A null marker from AddNewTripMarkerToMap is still
        /// stored with its annotation.
        /// </summary>
        private void Module_onAddAnnotationsToMap(List<TripMarkerAnnotation> tripMarkerAnnotations)
        {
            tripMarkerAnnotations = tripMarkerAnnotations?.OrderBy(m => m.DisplayPriority).ToList();

            RunOnUiThread(() =>
            {
                foreach (var annotation in tripMarkerAnnotations)
                {
                    var marker = AddNewTripMarkerToMap(annotation);
                    _tripAnnotationsAndMarkers.Add(new KeyValuePair<TripMarkerAnnotation, Marker>(annotation, marker));
                }

                RenderPointHistoryList();
            });
        }

        /// <summary>
        /// Fits the camera to every coordinate, with padding of a tenth of the screen height. For
        /// example, a 2000-pixel-tall display gives 200 pixels of padding on each side.
        /// </summary>
        private void Module_onPanMapToCoordinates(List<Coordinate> coordinates)
        {
            var locationBounds = new LatLngBounds.Builder();

            foreach (var coordinate in coordinates)
            {
                locationBounds.Include(new LatLng(coordinate.Latitude, coordinate.Longitude));
            }

            _map.MoveCamera(CameraUpdateFactory.NewLatLngBounds(locationBounds.Build(), (int)(Resources.DisplayMetrics.HeightPixels * 0.1)));
        }

        /// <summary>
        /// Removes only the map objects. The field references and the _tripPolylines entry stay in
        /// place.
        /// </summary>
        private void Module_onRemoveCurrentTripOverlayAndAnnotation()
        {
            RunOnUiThread(() =>
            {
                _currentTripPolyline?.Remove();
                _currentTripAnnotationAndMarker.Value?.Remove();
            });
        }

        /// <summary>
        /// The marker is stored in the current-trip pair rather than the trip list, and the list is
        /// re-rendered so that this trip's entries appear.
        /// </summary>
        private void Module_onAddCurrentTripAnnotationToMap(TripMarkerAnnotation annotation)
        {
            RunOnUiThread(() =>
            {
                var marker = AddNewTripMarkerToMap(annotation);
                _currentTripAnnotationAndMarker = new KeyValuePair<TripMarkerAnnotation, Marker>(annotation, marker);

                RenderPointHistoryList();
            });
        }

        /// <summary>
        /// The dialog is shown first, and the exception is then logged without rethrowing.
        /// </summary>
        private void Module_onLoadingError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Please try again.", "Unable to Load Coverage Data");
            LogExceptionAndContinue(ex);
        }

        #endregion

        #region Marker Logic

        /// <summary>
        /// Returns null for a missing annotation or coordinate, or for an annotation not meant for
        /// the map unless forced; forcing lets a list tap reveal a hidden point. A selected marker
        /// shows MapDescription when it is non-blank and MapTitle otherwise. It is centred
        /// horizontally with the renderer's vertical anchor and raised to HighestDisplayPriority,
        /// so it draws above the others.
        /// </summary>
        private Marker AddNewTripMarkerToMap(TripMarkerAnnotation annotation, bool isSelectedMarker = false, bool forceMarkerOnMap = false)
        {
            if (annotation == null || annotation.Coordinate == null || (!annotation.ShouldRenderOnMap && !forceMarkerOnMap))
            {
                return null;
            }

            var title = isSelectedMarker && !string.IsNullOrWhiteSpace(annotation.MapDescription) ? annotation.MapDescription : annotation.MapTitle;

            var markerIcon = _annotationTripIconRenderer.GetTripMarkerIcon(title, annotation.IconName, isSelectedMarker, out var anchor);

            var markerOptions = new MarkerOptions();
            markerOptions.SetIcon(markerIcon);
            markerOptions.SetPosition(new LatLng(annotation.Coordinate.Latitude, annotation.Coordinate.Longitude));
            markerOptions.Anchor(0.5f, anchor);
            markerOptions.InvokeZIndex(isSelectedMarker ? TripMarkerAnnotation.HighestDisplayPriority : annotation.DisplayPriority);

            return _map.AddMarker(markerOptions);
        }

        /// <summary>
        /// The icon bakes in the selection style, so the marker is removed and re-added rather than
        /// restyled. Its pair is replaced, which moves it to the end of the list. A null marker
        /// matches only pairs without a marker, or nothing at all, so the check returns early
        /// either way. Deselecting a point that was forced onto the map gives a null marker, so
        /// that point disappears again.
        /// </summary>
        private void ChangeMarkerSelection(Marker marker, bool shouldSelect, bool forceMarkerOnMap = false)
        {
            var annotationAndMarker = _tripAnnotationsAndMarkers.Where(t => t.Value?.Id == marker?.Id).FirstOrDefault();

            if (annotationAndMarker.Key == null || annotationAndMarker.Value == null)
            {
                return;
            }

            marker.Remove();

            _tripAnnotationsAndMarkers.Remove(annotationAndMarker);
            var newMarker = AddNewTripMarkerToMap(annotationAndMarker.Key, shouldSelect, forceMarkerOnMap);
            _tripAnnotationsAndMarkers.Add(new KeyValuePair<TripMarkerAnnotation, Marker>(annotationAndMarker.Key, newMarker));

            _selectedMarker = shouldSelect ? newMarker : null;
        }

        #endregion

        #region Bottom Toolbar/Selector Logic

        /// <summary>
        /// AddDays keeps the time of day already held in _selectedDateLocal.
        /// </summary>
        private void btnRightArrow_onClick(object sender, EventArgs e)
        {
            LoadAssetCoverageData(_selectedDateLocal.AddDays(1));
        }

        private void btnLeftArrow_onClick(object sender, EventArgs e)
        {
            LoadAssetCoverageData(_selectedDateLocal.AddDays(-1));
        }

        /// <summary>
        /// Flips the shift, swaps between the filled and outline moon icons, and reloads the same
        /// day with the new flag.
        /// </summary>
        private void btnNightShift_onClick(object sender, EventArgs e)
        {
            _isNightModeEnabled = !_isNightModeEnabled;
            _btnNightShift.SetImageDrawable(StyleHelper.TintedDrawableFromResource(this, _isNightModeEnabled ? Resource.Drawable.ic_moon_filled : Resource.Drawable.ic_moon_outline, Resource.Color.colorAccent));
            LoadAssetCoverageData(_selectedDateLocal);
            PlatformUi.ShowToast(this, _isNightModeEnabled ? "Night Shift: Showing trips from midday" : "Day Shift: Showing trips from midnight");
        }

        private void dateSelector_onClick(object sender, EventArgs e)
        {
            if (_isDatePickerVisible) return;

            // Android's DatePickerDialog counts months from zero, hence the minus one; OnDateSet
            // adds it back.
            var dialog = new DatePickerDialog(this, this, _selectedDateLocal.Year, _selectedDateLocal.Month - 1, _selectedDateLocal.Day);
            // Both cancel and dismiss reset the flag, so the picker can open again however it was
            // closed.
            dialog.CancelEvent += (a, c) => _isDatePickerVisible = false;
            dialog.DismissEvent += (a, c) => _isDatePickerVisible = false;

            _isDatePickerVisible = true;
            dialog.Show();
        }

        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            _isDatePickerVisible = false;

            // The result is local midnight of the chosen day.
            var selectedDate = new DateTime(year, month + 1, dayOfMonth);

            // Today's local midnight is already past, so today passes; any later day is rejected
            // and no load happens.
            if (selectedDate.ToUniversalTime() > DateTime.UtcNow)
            {
                PlatformUi.ShowInformation(this, "Please select a date on or before today", "Invalid Date Selection");
                return;
            }

            LoadAssetCoverageData(selectedDate);
        }

        /// <summary>
        /// Clears the selection because the markers will be rebuilt. The label uses abbreviated
        /// weekday, day without a leading zero, abbreviated month and four-digit year. The module
        /// call is posted to the UI thread.
        /// </summary>
        private void LoadAssetCoverageData(DateTime date)
        {
            _selectedMarker = null;
            _selectedDateLocal = date;
            _txtDate.Text = _selectedDateLocal.ToString("ddd d MMM yyyy");

            RunOnUiThread(() => _assetDailyCoverageModule.LoadAssetCoverageData(_selectedDateLocal, _isNightModeEnabled));
        }

        #endregion

        #region Point History List Logic

        /// <summary>
        /// Ignored while the list has no entries.
        /// </summary>
        private void bottomToolbar_OnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs menuItemClickEventArgs)
        {
            if (_shouldPreventPointHistoryListExpansion) return;

            TogglePointHistoryList(menuItemClickEventArgs.Item);
        }

        /// <summary>
        /// Finds the pair holding the tapped entry's annotation by reference. If it is not there
        /// but is the current trip's, that marker is used. If the pair exists without a marker, a
        /// forced, selected marker replaces it. If neither holds, nothing happens. Otherwise the
        /// old selection is cleared, the chosen marker is selected with force, and the camera
        /// centres on it.
        /// </summary>
        private void lstPointHistory_itemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (_lstPointHistory?.Adapter == null) return;

            var selectedEntry = ((AssetDailyCoveragePointHistoryListAdapter)_lstPointHistory.Adapter).ElementAt(e.Position);
            if (selectedEntry == null) return;

            // FirstOrDefault on a list of pairs yields a default pair with a null Key when nothing
            // matches; the ?? applies only if the list itself is null.
            var mapAnnotationAndMarker = _tripAnnotationsAndMarkers?.FirstOrDefault(kvp => kvp.Key == selectedEntry.AssociatedTripMarkerAnnotation) ?? default(KeyValuePair<TripMarkerAnnotation, Marker>);
            var selectedMapMarker = mapAnnotationAndMarker.Value;

            if (mapAnnotationAndMarker.Key == null && _currentTripAnnotationAndMarker.Key == selectedEntry.AssociatedTripMarkerAnnotation)
            {
                selectedMapMarker = _currentTripAnnotationAndMarker.Value;
            }
            else if (mapAnnotationAndMarker.Key != null && mapAnnotationAndMarker.Value == null)
            {
                selectedMapMarker = AddNewTripMarkerToMap(selectedEntry.AssociatedTripMarkerAnnotation, true, true);
                _tripAnnotationsAndMarkers.Remove(mapAnnotationAndMarker);
                _tripAnnotationsAndMarkers.Add(new KeyValuePair<TripMarkerAnnotation, Marker>(mapAnnotationAndMarker.Key, selectedMapMarker));
            }
            else if (mapAnnotationAndMarker.Key == null)
            {
                // We are always supposed to have an associated marker for each history entry
                return;
            }

            ChangeMarkerSelection(_selectedMarker, false);
            ChangeMarkerSelection(selectedMapMarker, true, true);

            _map?.MoveCamera(CameraUpdateFactory.NewLatLng(selectedMapMarker?.Position));
        }

        /// <summary>
        /// Gathers entries from every trip annotation plus the current trip's, ordered by ascending
        /// DateTimeUtc. Annotations without entries add nothing.
        /// </summary>
        private List<TripMarkerPointHistoryEntry> GetUpdatedPointHistoryList()
        {
            var allPointHistoryEntries = new List<TripMarkerPointHistoryEntry>();

            foreach (var tripAnnotationAndMarker in _tripAnnotationsAndMarkers)
            {
                if (tripAnnotationAndMarker.Key?.TripHistoryListEntries?.Count > 0)
                {
                    allPointHistoryEntries.AddRange(tripAnnotationAndMarker.Key?.TripHistoryListEntries);
                }
            }

            if (_currentTripAnnotationAndMarker.Key?.TripHistoryListEntries?.Count > 0)
            {
                allPointHistoryEntries.AddRange(_currentTripAnnotationAndMarker.Key?.TripHistoryListEntries);
            }

            return allPointHistoryEntries.OrderBy(e => e.DateTimeUtc)?.ToList();
        }

        /// <summary>
        /// The adapter is created once and refreshed afterwards. An open list is first collapsed,
        /// flagging _shouldExpandPointHistoryList, and then reopened below, so it animates closed
        /// and open again to fit the new content. With no entries it stays closed and loses its
        /// icon. Any exception is logged with a fixed message and the screen carries on.
        /// </summary>
        private void RenderPointHistoryList()
        {
            try
            {
                var latestList = GetUpdatedPointHistoryList();

                if (_lstPointHistory.Adapter == null)
                {
                    _lstPointHistory.Adapter = new AssetDailyCoveragePointHistoryListAdapter(this, latestList);
                }

                ((AssetDailyCoveragePointHistoryListAdapter)_lstPointHistory.Adapter).Refresh(latestList);

                var listMenuItem = _tlbBottomToolbar.Menu.GetItem(0);
                if (_isPointHistoryListExpanded)
                {
                    _shouldExpandPointHistoryList = true;
                    TogglePointHistoryList(listMenuItem);
                }

                if (latestList.Count == 0)
                {
                    _shouldPreventPointHistoryListExpansion = true;
                    listMenuItem?.SetIcon(null);
                    return;
                }

                if (!_isPointHistoryListExpanded && _shouldExpandPointHistoryList)
                {
                    _shouldExpandPointHistoryList = false;
                    _shouldPreventPointHistoryListExpansion = false;
                    TogglePointHistoryList(listMenuItem);
                    return;
                }

                _shouldExpandPointHistoryList = false;
                _shouldPreventPointHistoryListExpansion = false;
                listMenuItem?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_chevron_down, Resource.Color.colorAccent));
            }
            catch
            {
                PlatformUi.LogExceptionAndContinue(this, new Exception("Unable to render asset daily coverage history list"));
            }
        }

        /// <summary>
        /// Flips the state and icon at once, then animates the list height over 200 ms between 0
        /// and HistoryListExpandedHeight. Each frame sets the layout height and requests a layout.
        /// Because the flag changes before the animation ends, a second toggle mid-way starts from
        /// the full height or from zero.
        /// </summary>
        private void TogglePointHistoryList(IMenuItem menuItem)
        {
            ValueAnimator valueAnimator;

            if (_isPointHistoryListExpanded)
            {
                menuItem?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_chevron_down, Resource.Color.colorAccent));
                _isPointHistoryListExpanded = false;
                valueAnimator = ValueAnimator.OfInt(HistoryListExpandedHeight(), 0);
            }
            else
            {
                menuItem?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_chevron_up, Resource.Color.colorAccent));
                _isPointHistoryListExpanded = true;
                valueAnimator = ValueAnimator.OfInt(0, HistoryListExpandedHeight());
            }

            valueAnimator.Update += (send, e) =>
            {
                _lstPointHistory.LayoutParameters.Height = (int)e.Animation.AnimatedValue;
                _lstPointHistory.RequestLayout();
            };

            valueAnimator.SetDuration(200);
            valueAnimator.Start();
        }

        #endregion
    }
}
