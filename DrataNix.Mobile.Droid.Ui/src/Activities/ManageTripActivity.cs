/*
 * Shows one trip on a map with its times, distance, driver, places and top speed, and lets the
 * user change the trip's business or private designation, project, trip type and comment. The trip
 * and asset come from TripProvider, while the route points and a truncation flag arrive as JSON in
 * the intent. OnCreate sets up the Maps SDK, checks the user and organisation, binds the views and
 * calls SetupUi, which fills the labels, wires the handlers and asks for the map. OnMapReady then
 * draws the markers and route and builds the bounds that OnMapLoaded later fits the camera to.
 * Designation, project and trip type changes go to SharedUi at once, but the comment is only sent
 * when the user navigates back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Newtonsoft.Json;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using User = DrataNix.Mobile.Core.Model.User;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// Portrait-only activity that implements the map callbacks itself, so the SDK initialisation,
    /// map-ready and map-loaded events all come back to this instance.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ManageTripActivity : BaseActivity, IOnMapReadyCallback, GoogleMap.IOnMapLoadedCallback, IOnMapsSdkInitializedCallback
    {
        #region Fields

        /// <summary>
        /// Built by RenderTripOverlay from every marker and route point and read by OnMapLoaded;
        /// that callback is registered only after this is set.
        /// </summary>
        private Android.Gms.Maps.Model.LatLngBounds _mapBounds;

        private AndroidX.AppCompat.Widget.Toolbar _toolbar;

        private TextView _txtToolbarTitle;

        private ImageButton _btnToolbarRightItem;

        private TextView _txtDate;

        private TextView _txtTimeStart;

        private TextView _txtTimeEnd;

        private TextView _txtDuration;

        private TextView _txtDistance;

        private TextView _txtDriver;

        private TextView _txtFrom;

        private TextView _txtTo;

        private TextView _txtMaxSpeed;

        private Google.Android.Material.Button.MaterialButton _btnPrivate;

        private Google.Android.Material.Button.MaterialButton _btnBusiness;

        private AutoCompleteTextView _edtComment;

        private RelativeLayout _lytProject;

        private RelativeLayout _lytTripType;

        private LinearLayout _lytMaxSpeed;

        private Spinner _spnProject;

        /// <summary>
        /// The first ItemSelected event from the project spinner is swallowed so that filling the
        /// spinner sends no project update to the server.
        /// </summary>
        private bool _isInitialProjectLoad = true;

        private Spinner _spnTripType;

        /// <summary>
        /// Same guard as the project flag, for the trip type spinner.
        /// </summary>
        private bool _isInitialTripTypeLoad = true;

        private SupportMapFragment _mapFragment;

        private GoogleMap _map;

        private DrataNix.Mobile.Droid.Ui.Helper.TripIconRenderer _tripIconRenderer;

        /// <summary>
        /// Edited in place by the handlers, so its IsBusiness, ProjectId, TripTypeId and Comment
        /// always match what the screen shows.
        /// </summary>
        private DrataNix.Api.Model.v3.Trip _trip;

        /// <summary>
        /// Key is an array of [latitude, longitude] pairs already in degrees; Value is true when
        /// the route was cut short before being passed in.
        /// </summary>
        private KeyValuePair<double[][], bool> _tripPointsAndTruncationState;

        private Asset _asset;

        private User _user;

        private Api.Model.v3.OrganisationInfo _organisationInfo;

        private List<Api.Model.v3.Project> _projects;

        private List<Api.Model.v3.TripType> _tripTypes;

        /// <summary>
        /// Composite format strings used with _numberFormat: the decimal one gives group separators
        /// and at most two decimals, the integer one rounds to a whole number.
        /// </summary>
        private string _decimalValueSpecifier;

        private string _integerValueSpecifier;

        private NumberFormatInfo _numberFormat;

        /// <summary>
        /// Used for the max speed, while distance reads _user.UseImperialDistance directly.
        /// </summary>
        private bool _useImperial;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Order matters: the Maps SDK is initialised before the layout with its map fragment is
        /// inflated, and the user and organisation checks come before any view is bound.
        /// </summary>
        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            // Default to the latest renderer unless explicitly opting in to the legacy renderer
            MapsInitializer.Renderer mapRendererType = MapsInitializer.Renderer.Latest;
            // The renderer preference is only read for an authenticated user; otherwise the Latest
            // renderer requested above is kept.
            if (UserProvider.IsAuthenticated())
            {
                mapRendererType = SettingProvider.GetDefaultMapRendererType()
                                  == MapRendererTypes.Latest
                    ? MapsInitializer.Renderer.Latest
                    : MapsInitializer.Renderer.Legacy;
            }
            // Passing this as the callback makes OnMapsSdkInitialized report which renderer the
            // SDK settled on.
            MapsInitializer.Initialize(ApplicationContext, mapRendererType, this);

            SetContentView(Resource.Layout.activity_manage_trip);
            
            try
            {
                // If the extra is missing or malformed, the exception is swallowed and the pair
                // keeps its default (null Key, false Value), so only the markers are drawn and no
                // truncation notice appears.
                _tripPointsAndTruncationState =
                    JsonConvert.DeserializeObject<KeyValuePair<double[][], bool>>(
                        Intent.GetStringExtra("SerializedParameter"));
            }
            catch
            {
                // ignored 
            }

            _trip = TripProvider.GetTargetTrip();
            _asset = TripProvider.GetTargetAsset();

            _user = UserProvider.GetAuthenticatedUser();
            // On a missing user the method returns before any view is bound or SetupUi runs; the
            // dialog's action hands off to the unauthorised-user handling.
            if (_user == null)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login and try again", "Error",
                    () =>
                    {
                        HandleUnauthorizedException(new UserNotAuthenticatedException());
                    });

                return;
            }

            _organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();
            // Projects and trip types come from the organisation info, so without it the screen
            // cannot be built and the user is logged out through the dialog action.
            if (_organisationInfo == null)
            {
                PlatformUi.ShowInformation(this, "Unable to load organisation information.", "Error",
                    () => { LogExceptionAndSignOut(new Exception("ManageTripActivity: No organisation info found.")); });

                return;
            }
            // These are the organisation's own list instances; SetupUi inserts a placeholder at
            // index 0 of each.
            _projects = _organisationInfo.Projects;
            _tripTypes = _organisationInfo.TripTypes;

            _numberFormat = _user.NumberFormatInfo;
            _decimalValueSpecifier = "{0:#,##0.##}";
            _integerValueSpecifier = "{0:#,##0}";

            _useImperial = UserProvider.GetAuthenticatedUser()?.UseImperialDistance ?? false;
        
            _toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.mToolbar);

            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btnToolbarRightItem);
        
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtDate = FindViewById<TextView>(Resource.Id.txtDate);
            _txtTimeStart = FindViewById<TextView>(Resource.Id.txtTimeStart);
            _txtTimeEnd = FindViewById<TextView>(Resource.Id.txtTimeEnd);
            _txtDuration = FindViewById<TextView>(Resource.Id.txtDuration);
            _txtDistance = FindViewById<TextView>(Resource.Id.txtDistance);
            _txtDriver = FindViewById<TextView>(Resource.Id.txtDriver);
            _txtFrom = FindViewById<TextView>(Resource.Id.txtFrom);
            _txtTo = FindViewById<TextView>(Resource.Id.txtTo);
            _txtMaxSpeed = FindViewById<TextView>(Resource.Id.txtMaxSpeed);
            _btnPrivate = FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.btnPrivate);
            _btnBusiness = FindViewById<Google.Android.Material.Button.MaterialButton>(Resource.Id.btnBusiness);
            _edtComment = FindViewById<AutoCompleteTextView>(Resource.Id.edtComment);
            _lytProject = FindViewById<RelativeLayout>(Resource.Id.lytProject);
            _lytTripType = FindViewById<RelativeLayout>(Resource.Id.lytTripType);
            _lytMaxSpeed = FindViewById<LinearLayout>(Resource.Id.lytMaxSpeed);
            _spnProject = FindViewById<Spinner>(Resource.Id.spnProject);
            _spnTripType = FindViewById<Spinner>(Resource.Id.spnTripType);
            // If the fragment is not found this stays null and SetupUi's null-conditional call
            // means no map is requested.
            _mapFragment = (SupportMapFragment)SupportFragmentManager?.FindFragmentById(Resource.Id.mapView);

            _tripIconRenderer = new DrataNix.Mobile.Droid.Ui.Helper.TripIconRenderer(this);

            SetupUi();
        }

        /// <summary>
        /// The toolbar's up arrow goes through OnBackPressed so a changed comment is still saved.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume so the toolbar status icon follows the connectivity state
            // current at that moment.
            SharedUi.ConfigureDispatchStatusIcon(this, Connectivity.NetworkAccess == NetworkAccess.Internet,
                _btnToolbarRightItem);
        }

        /// <summary>
        /// The comment is only sent here, and only when the text differs from the trip's stored
        /// comment; the local trip is updated first so a later compare sees the saved text.
        /// </summary>
        public override void OnBackPressed()
        {
            if (_trip.Comment != _edtComment.Text)
            {
                _trip.Comment = _edtComment.Text;
                // The null error and completion callbacks mean a failed comment update is not
                // reported on this screen.
                SharedUi.UpdateTripComment(this, Connectivity.NetworkAccess == NetworkAccess.Internet,
                    _trip.TripId, _edtComment.Text, null, null, null, false);
                Logger.LogEvent("ManTripAct: Trip comment updated");
            }

            base.OnBackPressed();
            // Finish is called after the base back handling so the activity closes even if the
            // base class does not finish it.
            Finish();
        }

        #endregion

        #region IOnMapReadyCallback Implementation

        /// <summary>
        /// Reached through GetMapAsync at the end of SetupUi; the map is stored before drawing
        /// because RenderTripOverlay and OnMapLoaded both use _map.
        /// </summary>
        public void OnMapReady(GoogleMap map)
        {
            _map = map;
            RenderTripOverlay();
        }

        #endregion

        #region IOnMapLoadedCallback

        /// <summary>
        /// Registered at the end of RenderTripOverlay, so _mapBounds is built by the time this
        /// runs.
        /// </summary>
        public void OnMapLoaded()
        {
            if (UserProvider.IsAuthenticated())
            {
                if (SettingProvider.GetDefaultMapType() == MapTypes.Satellite)
                {
                    _map.MapType = GoogleMap.MapTypeSatellite;
                }
            }
            
            // Padding is 10% of the screen height, e.g. a 2000-pixel-tall display leaves 200
            // pixels around the fitted route.
            _map.MoveCamera(CameraUpdateFactory.NewLatLngBounds(_mapBounds,
                (int)(Resources.DisplayMetrics.HeightPixels * 0.1)));
        }

        #endregion

        #region IOnMapsSdkInitializedCallback

        /// <summary>
        /// Only logs the renderer in use and has no effect on drawing.
        /// </summary>
        public void OnMapsSdkInitialized(MapsInitializer.Renderer renderer)
        {
            if (renderer == MapsInitializer.Renderer.Latest)
            {
                Logger.LogEvent("ManTripAct: Latest Maps renderer");
            }
            else if (renderer == MapsInitializer.Renderer.Legacy)
            {
                Logger.LogEvent("ManTripAct: Legacy Maps renderer");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Everything runs inside one try block: any exception while building the screen shows an
        /// error dialog whose action logs the exception and signs the user out.
        /// </summary>
        private void SetupUi()
        {
            try
            {
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(
                    StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_back, Resource.Color.white));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                var assetName = _asset != null ? _asset.Name : "Unknown asset";
                _txtToolbarTitle.Text = "Manage Trip - " + assetName;
                _txtToolbarTitle.Click += (sender, args) => { OnBackPressed(); };

                // UTC time to local time
                var localTripStartTime = _trip.StartTimeUtc.ToLocalTime();

                // Shows the local weekday name, day number, invariant-culture month abbreviation
                // and year; the start time uses the 24-hour HH:mm format.
                _txtDate.Text =
                    $"{localTripStartTime.DayOfWeek} {localTripStartTime.Day} {localTripStartTime.ToString("MMM", CultureInfo.InvariantCulture)} {localTripStartTime.Year}";
                _txtTimeStart.Text = localTripStartTime.ToString("HH:mm");

                // If EndTimeUtc is null, trip hasn't ended yet - handle accordingly
                if (_trip.EndTimeUtc != null)
                {
                    _txtTimeEnd.Text = _trip.EndTimeUtc?.ToLocalTime().ToString("HH:mm");
                    _txtDuration.Text =
                        TimeSpanHumanizer.HumanizeTimespan(_trip.EndTimeUtc.Value - _trip.StartTimeUtc, false, false);
                }
                else
                {
                    // With no end time the end is derived from the start plus DurationSeconds;
                    // with neither, both labels keep their layout text.
                    if (_trip.DurationSeconds.HasValue)
                    {
                        _txtTimeEnd.Text = _trip.StartTimeUtc.ToLocalTime().AddSeconds(_trip.DurationSeconds.Value)
                            .ToString("HH:mm");
                        _txtDuration.Text = TimeSpanHumanizer.HumanizeTimespan(
                            TimeSpan.FromSeconds(_trip.DurationSeconds.Value), false, false);
                    }
                }

                if (_trip.DistanceMeters != null)
                {
                    // Meters go to kilometres first and are then converted if needed, e.g. 12345 m
                    // gives 12.345 km, shown as "12.35 km" with the decimal specifier.
                    var tripDistance = (!_user.UseImperialDistance)
                        ? _trip.DistanceMeters.Value / 1000.0
                        : UnitConverters.KilometersToMiles(_trip.DistanceMeters.Value / 1000.0);
                    var distanceUnit = (_user.UseImperialDistance) ? " mi" : " km";
                    _txtDistance.Text = string.Format(_numberFormat, _decimalValueSpecifier, tripDistance) + distanceUnit;
                }
                else
                {
                    // A missing distance is shown as zero in the user's unit rather than left
                    // blank.
                    _txtDistance.Text = "0 " + (_user.UseImperialDistance ? "mi" : "km");
                }

                _txtDriver.Text = _trip.DriverName;
                _txtFrom.Text = _trip.StartLocation;
                _txtTo.Text = _trip.EndLocation;

                // Styling is only applied here for business trips; private trips keep the buttons'
                // layout appearance until the user toggles.
                if (_trip.IsBusiness)
                {
                    UpdateDesignationButtonStyling();
                }

                _btnPrivate.Click += btnPrivate_OnClick;
                _btnBusiness.Click += btnBusiness_OnClick;

                // The Done key only hides the keyboard; the comment itself is saved on back
                // navigation.
                _edtComment.SetImeActionLabel("Update", ImeAction.Done);
                _edtComment.Text = _trip.Comment;
                _edtComment.EditorAction += edtComment_OnEditorAction;

                // Load suggested comments
                var historyPeriod = SettingProvider.GetDefaultTripHistoryPeriod();

                // Comment suggestions come from the asset's trips over the configured history
                // period in days; with no asset the comment field gets no suggestions.
                if (_asset != null)
                {
                    SharedUi.LoadAssetTrips(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id,
                        DateTime.UtcNow.AddDays(-historyPeriod), DateTime.UtcNow,
                        false, LoadAssetTrips_onError, LoadAssetTrips_onLoaded, null, false);
                }

                // The project picker needs user access, organisation support and at least one
                // project; otherwise its whole row is hidden.
                if (UserProvider.CanAccessProjects() && OrganisationProvider.HasProjectFunctionality() && _projects.Count > 0)
                {
                    // Add "no project" as a default option, position zero, first item in the submitted list and select it by default 
                    var projectNoProject = new Api.Model.v3.Project()
                    {
                        Name = "No project assigned",
                        ProjectId = -1
                    };
                    // The placeholder at index 0 keeps spinner positions equal to list indexes, so
                    // handlers can map a position straight back to a project.
                    _projects.Insert(0, projectNoProject);
                    
                    // Populate UI object
                    PopulateSpinner(_spnProject, _projects.Select(x => x.Name).ToList());
                    
                    // Select the project if one had previously been selected
                    if (_trip.ProjectId > 0)
                    {
                        // Only positive project ids are looked up; otherwise the spinner stays on
                        // the placeholder at position 0.
                        var selectedProject = _projects.FirstOrDefault(t => t.ProjectId == _trip.ProjectId);
                    
                        _spnProject.SetSelection(_projects.IndexOf(selectedProject));
                    }
                    
                    // The handler is attached after the initial selection, and
                    // _isInitialProjectLoad absorbs the first event the spinner still raises.
                    _spnProject.ItemSelected += spnProject_OnItemSelected;
                }
                else
                {
                    _lytProject.Visibility = ViewStates.Gone;
                }

                // Same rules as the project picker: access, organisation support and a non-empty
                // list, or the row is hidden.
                if (UserProvider.CanAccessTripTypes() && OrganisationProvider.HasTripTypeFunctionality() && _tripTypes.Count > 0)
                {
                    // Add "no trip type" as a default option, position zero, first item in the submitted list and select it by default
                    var tripTypeNoTripType = new Api.Model.v3.TripType()
                    {
                        Name = "No trip type assigned",
                        TripTypeId = -1
                    };
                    // Index 0 placeholder with id -1, matching spinner position to list index.
                    _tripTypes.Insert(0, tripTypeNoTripType);
                    
                    // Populate UI object
                    PopulateSpinner(_spnTripType, _tripTypes.Select(x => x.Name).ToList());
                    
                    // Select the trip type if one had previously been selected
                    if (_trip.TripTypeId > 0)
                    {
                        var selectedTripType = _tripTypes.FirstOrDefault(t => t.TripTypeId == _trip.TripTypeId);
                    
                        _spnTripType.SetSelection(_tripTypes.IndexOf(selectedTripType));
                    }
                    
                    _spnTripType.ItemSelected += spnTripType_OnItemSelected;
                }
                else
                {
                    _lytTripType.Visibility = ViewStates.Gone;
                }

                // A zero or missing top speed hides the row; otherwise e.g. 100 km/h in imperial
                // becomes about 62.14 and the integer specifier shows "62 mph max".
                if (_trip.MaxSpeedKmH > 0)
                {
                    var maxSpeedCalc = _useImperial
                        ? UnitConverters.KilometersToMiles(_trip.MaxSpeedKmH)
                        : _trip.MaxSpeedKmH;
                    var speedUnit = _useImperial ? "mph" : "km/h";
                    
                    _txtMaxSpeed.Text = string.Format(_numberFormat, _integerValueSpecifier, maxSpeedCalc) + " " + speedUnit + " max";
                    _lytMaxSpeed.Visibility = ViewStates.Visible;
                }
                else
                {
                    _lytMaxSpeed.Visibility = ViewStates.Gone;
                }

                // The map is requested last, so OnMapReady sees _trip, _asset and the route points
                // already loaded.
                _mapFragment?.GetMapAsync(this);
            }
            catch (Exception ex)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading",
                    () => { LogExceptionAndSignOut(ex); });
            }
        }

        /// <summary>
        /// After the first event, choosing the placeholder (-1) sends nothing, so the trip's stored
        /// type is left as it was.
        /// </summary>
        private void spnTripType_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_isInitialTripTypeLoad)
            {
                _isInitialTripTypeLoad = false;
                return;
            }
            
            // The position indexes _tripTypes directly because the spinner was filled from this
            // list after the placeholder was inserted.
            var selectedTripType = _tripTypes.ElementAt(e.Position);

            if (selectedTripType.TripTypeId == -1)
            {
                return;
            }
            
            _trip.TripTypeId = selectedTripType.TripTypeId;
            
            SharedUi.UpdateTripType(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _trip.TripId, selectedTripType.TripTypeId, UpdateTripType_OnError, UpdateTripType_OnUpdated, null, false);

            // A trip type with a null IsBusiness, or one that already matches the trip, leaves the
            // designation alone.
            if (selectedTripType.IsBusiness == null
                || _trip.IsBusiness == selectedTripType.IsBusiness)
            {
                return;
            }

            // A differing designation goes through the button handler, which updates the trip,
            // sends its own server update and restyles the buttons.
            if (selectedTripType.IsBusiness == true)
            {
                btnBusiness_OnClick(null, null);
            }
            else // private
            {
                btnPrivate_OnClick(null, null);
            }
        }

        /// <summary>
        /// After the first event, selecting the placeholder (-1) sends no update; any real project
        /// is stored on the trip and sent at once.
        /// </summary>
        private void spnProject_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_isInitialProjectLoad)
            {
                _isInitialProjectLoad = false;
                return;
            }
            
            var selectedProject = _projects.ElementAt(e.Position);

            if (selectedProject.ProjectId == -1)
            {
                return;
            }
            
            _trip.ProjectId = selectedProject.ProjectId;
            
            SharedUi.UpdateTripProject(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _trip.TripId, selectedProject.ProjectId, UpdateTripProject_OnError, UpdatedTripProject_OnUpdated, null, false);
        }

        /// <summary>
        /// Handles only the Done action; any other editor action falls through untouched.
        /// </summary>
        private void edtComment_OnEditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId != ImeAction.Done) return;

            PlatformUi.HideKeyboard(this);
        }

        private void UpdatedTripProject_OnUpdated(bool isUpdated)
        {
            Logger.LogEvent("ManTripAct: Trip project updated");
        }
        
        /// <summary>
        /// Any failure to save the project shows a dialog whose action logs the error and signs the
        /// user out.
        /// </summary>
        private void UpdateTripProject_OnError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Unable to update trip project", "Error",
                () => { LogExceptionAndSignOut(ex); });
        }

        /// <summary>
        /// Does nothing if the trip is already business, which also stops the trip type handler
        /// from sending a duplicate update.
        /// </summary>
        private void btnBusiness_OnClick(object sender, EventArgs e)
        {
            if (_trip.IsBusiness) return;

            _trip.IsBusiness = true;
            // The local flag is set before the server call and the restyle, because
            // UpdateDesignationButtonStyling reads _trip.IsBusiness.
            SharedUi.UpdateTripDesignation(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _trip.TripId, true, UpdateTripDesignation_OnError, UpdateTripDesignation_OnUpdated, null, false);

            UpdateDesignationButtonStyling();
        }

        /// <summary>
        /// Mirror of the business handler: returns early when already private, otherwise updates,
        /// sends and restyles.
        /// </summary>
        private void btnPrivate_OnClick(object sender, EventArgs e)
        {
            if (!_trip.IsBusiness) return;

            _trip.IsBusiness = false;
            SharedUi.UpdateTripDesignation(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _trip.TripId, false, UpdateTripDesignation_OnError, UpdateTripDesignation_OnUpdated, null, false);
            
            UpdateDesignationButtonStyling();
        }

        private void UpdateTripDesignation_OnUpdated(bool isUpdated)
        {
            Logger.LogEvent("ManTripAct: Trip designation updated");
        }

        /// <summary>
        /// Shared error path for both designation buttons: dialog, then log and sign out.
        /// </summary>
        private void UpdateTripDesignation_OnError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Unable to update trip designation", "Error",
                () => { LogExceptionAndSignOut(ex); });
        }
        
        private void UpdateTripType_OnUpdated(bool isUpdated)
        {
            Logger.LogEvent("ManTripAct: Trip type updated");
        }

        /// <summary>
        /// A failed trip type update ends in the same log-and-sign-out path as the other updates.
        /// </summary>
        private void UpdateTripType_OnError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Unable to update trip type", "Error",
                () => { LogExceptionAndSignOut(ex); });
        }

        /// <summary>
        /// Items use the app's primary text layout when closed and the platform's simple drop-down
        /// layout when open; left padding is zeroed.
        /// </summary>
        private void PopulateSpinner(Spinner targetSpinner, IList<string> spinnerItems)
        {
            targetSpinner.SetPadding(0, 5, 5, 5);

            // Populate spinner
            var adapter = new ArrayAdapter<string>(this, Resource.Layout.layout_primary_text_item, spinnerItems);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            targetSpinner.Adapter = adapter;
        }

        /// <summary>
        /// The selected button gets a telematics_blue background with white text and the other a
        /// white background with blue text, by tinting each button's current background drawable.
        /// </summary>
        private void UpdateDesignationButtonStyling()
        {
            if (_trip.IsBusiness)
            {
                var unselectedBusinessButtonBackground =
                    StyleHelper.TintedDrawable(this, _btnPrivate.Background, Resource.Color.white);
                var selectedBusinessButtonBackground =
                    StyleHelper.TintedDrawable(this, _btnBusiness.Background, Resource.Color.telematics_blue);

                _btnPrivate.Background = unselectedBusinessButtonBackground;
                _btnBusiness.Background = selectedBusinessButtonBackground;
                
                #pragma warning disable CS0618
                _btnPrivate.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.telematics_blue)));
                _btnBusiness.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.telematics_white)));
                #pragma warning restore
            }
            else
            {
                var selectedBusinessButtonBackground =
                    StyleHelper.TintedDrawable(this, _btnPrivate.Background, Resource.Color.telematics_blue);
                var unselectedBusinessButtonBackground =
                    StyleHelper.TintedDrawable(this, _btnBusiness.Background, Resource.Color.white);

                _btnPrivate.Background = selectedBusinessButtonBackground;
                _btnBusiness.Background = unselectedBusinessButtonBackground;
                
#pragma warning disable CS0618
                _btnBusiness.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.telematics_blue)));
                _btnBusiness.SetBackgroundColor(new Color(ContextCompat.GetColor(this, Resource.Color.white)));

                _btnPrivate.SetTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.telematics_white)));
                _btnPrivate.SetBackgroundColor(new Color(ContextCompat.GetColor(this, Resource.Color.telematics_blue)));
#pragma warning restore
            }
        }

        /// <summary>
        /// Without start coordinates nothing is drawn, _mapBounds stays unset and the map-loaded
        /// callback is never registered, so the camera is not moved.
        /// </summary>
        private void RenderTripOverlay()
        {
            if (_trip.StartLatitude == null || _trip.StartLongitude == null)
            {
                return;
            }

            // Draw start point
            var latLong = new LatLng(_trip.StartLatitude.Value * 0.0000001,
                _trip.StartLongitude.Value * 0.0000001);
            // The start and end coordinates are integers in degrees times 10^7, scaled by
            // 0.0000001 above, e.g. 515000000 becomes 51.5.
            var bitmap = _tripIconRenderer.GetTripMarkerIcon("Start", "stationary", false, out float bitmapBottom);
            var markerOptionsStart = new MarkerOptions();
            markerOptionsStart.SetPosition(latLong);
            markerOptionsStart.SetIcon(bitmap);
            // Centred horizontally and anchored vertically at the fraction the renderer reports,
            // so the icon's bottom point sits on the coordinate.
            markerOptionsStart.Anchor(0.5f, bitmapBottom);
            var startMarker = _map.AddMarker(markerOptionsStart);

            // The start marker is always included, so Build later never runs on an empty builder.
            var boundsBuilder = new LatLngBounds.Builder();
            boundsBuilder.Include(startMarker.Position);
            
            // The route is drawn only when points were passed in; each point is also added to the
            // bounds.
            if (_tripPointsAndTruncationState.Key != null && _tripPointsAndTruncationState.Key.Length > 0)
            {
                // Draw polyline
                var polylineOptions = new PolylineOptions()
                    .InvokeColor(Android.Graphics.Color.Red)
                    .InvokeWidth(10)
                    .Visible(true);

                foreach (var point in _tripPointsAndTruncationState.Key)
                {
                    // Route points are already in degrees and are used without the 10^7 scaling.
                    var pointView = new LatLng(point[0], point[1]);
                    polylineOptions.Add(pointView);
                    boundsBuilder.Include(pointView);
                }

                _map.AddPolyline(polylineOptions);
            }

            // Draw end point or current position
            if (_trip.EndLatitude != null && _trip.EndLongitude != null)
            {
                // If the trip has an end time, use the end location
                latLong = new LatLng(_trip.EndLatitude.Value * 0.0000001,
                    _trip.EndLongitude.Value * 0.0000001);
                bitmap = _tripIconRenderer.GetTripMarkerIcon("End", "stop", false, out float bitmapBottom2);
                markerOptionsStart = new MarkerOptions();
                markerOptionsStart.SetPosition(latLong);
                markerOptionsStart.SetIcon(bitmap);
                markerOptionsStart.Anchor(0.5f, bitmapBottom2);
                startMarker = _map.AddMarker(markerOptionsStart);
                boundsBuilder.Include(startMarker.Position);
            }
            else
            {
                if (_tripPointsAndTruncationState.Key != null && _tripPointsAndTruncationState.Key.Length > 0)
                {
                    // Otherwise use the last logged point for the end icon
                    var lastPoint = _tripPointsAndTruncationState.Key.Last();

                    latLong = new LatLng(lastPoint[0], lastPoint[1]);
                    bitmap = _tripIconRenderer.GetTripMarkerIcon("Current", _asset?.IconName, false,
                        out float bitmapBottom2);
                    markerOptionsStart = new MarkerOptions();
                    markerOptionsStart.SetPosition(latLong);
                    markerOptionsStart.SetIcon(bitmap);
                    markerOptionsStart.Anchor(0.5f, bitmapBottom2);
                    startMarker = _map.AddMarker(markerOptionsStart);
                    boundsBuilder.Include(startMarker.Position);
                }
            }
            
            // Bounds are built before the callback is registered so OnMapLoaded always has them.
            _mapBounds = boundsBuilder.Build();
            _map.SetOnMapLoadedCallback(this);

            // The truncation notice comes from the flag passed in with the points; the route
            // itself is drawn as received.
            if (_tripPointsAndTruncationState.Value)
            {
                PlatformUi.ShowInformation(this, "Trip contains too many points for concurrent display and has been truncated", "Partial trip display", null);
            }
        }

        /// <summary>
        /// Suggestions are unique non-blank comments ordered by how often they occur, then by text,
        /// e.g. ["A","B","A"," "] gives ["A","B"].
        /// </summary>
        private void LoadAssetTrips_onLoaded(List<Api.Model.v3.Trip> assetTrips)
        {
            var tripComments = assetTrips.Select(a => a.Comment)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .GroupBy(c => c)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.First())
                .SelectMany(g => g.Distinct())
                .ToList();

            // Setting this adapter turns the comment field's autocomplete list into these
            // suggestions.
            var commentsAdapter = new ArrayAdapter<string>(this, Resource.Layout.support_simple_spinner_dropdown_item,
                tripComments);

            _edtComment.Adapter = commentsAdapter;
        }

        /// <summary>
        /// A failure to load the suggestions goes through the same dialog, log and sign-out path as
        /// the update errors.
        /// </summary>
        private void LoadAssetTrips_onError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Unable to load user trip comments", "Error",
                () => { LogExceptionAndSignOut(ex); });
        }

        #endregion
    }
}
