/*
 * Shows one trip on an Android screen and lets the user edit it: its start date and time,
 * duration, distance, driver, locations and a map of the route, plus its private or business
 * designation, project, trip type and comment. OnCreate takes the trip and asset from TripProvider
 * and the route points from the intent extra, checks for a signed-in user and organisation info,
 * binds the views, then hands off to SetupUi to fill them and attach handlers. Each edit first
 * writes into _trip, then calls a SharedUi update with the current internet flag; success
 * callbacks log an analytics event, and failures show a dialog that ends in
 * LogExceptionAndSignOut. The map path runs GetMapAsync, then OnMapReady, then RenderTripOverlay,
 * then OnMapLoaded. The comment is saved only when leaving the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Google.Android.Material.Button;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using User = DrataNix.Mobile.Core.Model.User;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using v3 = DrataNix.Api.Model.v3;

// ReSharper disable once CheckNamespace
namespace DrataNix.Mobile.Droid.Ui.Activities {
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ManageTripActivity : BaseActivity, IOnMapReadyCallback, GoogleMap.IOnMarkerClickListener, GoogleMap.IOnMapLoadedCallback {
        /// <summary>
        /// The spinner handlers use these flags to ignore the first ItemSelected event each spinner
        /// raises after SetupUi fills it, so filling the screen sends no update.
        /// </summary>
        private bool _isInitialProjectLoad = true;
        private bool _isInitialTripTypeLoad = true;
        
        private Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtDate;
        private TextView _txtTimeStart;
        private TextView _txtTimeEnd;
        private TextView _txtDuration;
        private TextView _txtDistance;
        private TextView _txtDriver;
        private TextView _txtFrom;
        private TextView _txtTo;
        private MaterialButton _btnPrivate;
        private MaterialButton _btnBusiness;
        private AutoCompleteTextView _edtComment;
        private RelativeLayout _lytProject;
        private RelativeLayout _lytTripType;
        private Spinner _spnProject;
        private Spinner _spnTripType;
        private SupportMapFragment _mapFragment;
        
        private GoogleMap _map;
        /// <summary>
        /// RenderTripOverlay sets this and OnMapLoaded reads it; OnMapLoaded is registered only
        /// after it has been built.
        /// </summary>
        private LatLngBounds _mapBounds;

        private Trip _trip;
        /// <summary>
        /// The route as [latitude, longitude] pairs already in degrees, read from the intent extra;
        /// it stays null when the extra is absent or does not parse.
        /// </summary>
        private double[][] _tripPoints;
        private Asset _asset;
        private User _user;
        private OrganisationInfo _organisationInfo;
        private List<Project> _projects;
        private List<TripType> _tripTypes;
        /// <summary>
        /// Two decimals with group separators; the separators themselves come from the user's
        /// settings via NumberFormatInfo, e.g. 12345.678 with ',' and '.' gives "12,345.68".
        /// </summary>
        private string _decimalValueSpecifier;

        protected override void OnCreate(Bundle bundle) {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ActivityManageTrip);
            
            try {
                // A failed parse is swallowed, leaving _tripPoints null; RenderTripOverlay then
                // draws no route line and no current-position marker.
                _tripPoints = JsonConvert.DeserializeObject<double[][]>(Intent.GetStringExtra("SerializedParameter"));
            } catch {
                // ignore
            }

            _trip = TripProvider.GetTargetTrip();
            _asset = TripProvider.GetTargetAsset();
            
            _user = UserProvider.GetAuthenticatedUser();
            // Returning here skips view binding and SetupUi entirely; the dialog's callback
            // handles the unauthenticated state.
            if (_user == null) {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login and try again", "Error", () => HandleUnauthorizedException(new UserNotAuthenticatedException()));
                return;
            }
            
            _organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();
            if (_organisationInfo == null) {
                PlatformUi.ShowInformation(this, "Unable to load organisation information.", "Error", () => LogExceptionAndSignOut(new Exception("ManageTripActivity: No organsation info found.")));
                return;
            }
            
            // SetupUi inserts a placeholder at index 0 of each of these lists, so spinner
            // positions line up with list indices.
            _projects = _organisationInfo.Projects;
            _tripTypes = _organisationInfo.TripTypes;

            _decimalValueSpecifier = "{0:#,##0.00}";

            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtDate = FindViewById<TextView>(Resource.Id.txtDate);
            _txtTimeStart = FindViewById<TextView>(Resource.Id.txtTimeStart);
            _txtTimeEnd = FindViewById<TextView>(Resource.Id.txtTimeEnd);
            _txtDuration = FindViewById<TextView>(Resource.Id.txtDuration);
            _txtDistance = FindViewById<TextView>(Resource.Id.txtDistance);
            _txtDriver = FindViewById<TextView>(Resource.Id.txtDriver);
            _txtFrom = FindViewById<TextView>(Resource.Id.txtFrom);
            _txtTo = FindViewById<TextView>(Resource.Id.txtTo);
            _btnPrivate = FindViewById<MaterialButton>(Resource.Id.btnPrivate);
            _btnBusiness = FindViewById<MaterialButton>(Resource.Id.btnBusiness);
            _edtComment = FindViewById<AutoCompleteTextView>(Resource.Id.edtComment);
            _lytProject = FindViewById<RelativeLayout>(Resource.Id.lytProject);
            _lytTripType = FindViewById<RelativeLayout>(Resource.Id.lytTripType);
            _spnProject = FindViewById<Spinner>(Resource.Id.spnProject);
            _spnTripType = FindViewById<Spinner>(Resource.Id.spnTripType);
            _mapFragment = (SupportMapFragment) SupportFragmentManager?.FindFragmentById(Resource.Id.lytMap);

            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item) {
            if (item.ItemId == Android.Resource.Id.Home) {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed() {
            // The comment is persisted only here, and only if the text changed; the toolbar home
            // button and the toolbar title both route through this method.
            if (_trip.Comment != _edtComment.Text) {
                _trip.Comment = _edtComment.Text;
                SharedUi.UpdateTripComment(
                    this,
                    Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                    _trip.TripId,
                    _edtComment.Text
                );
                
                Analytics.TrackEvent("Trip comment updated");
            }

            base.OnBackPressed();
            Finish();
        }
        
        /// <summary>
        /// Reached after SetupUi calls GetMapAsync; the marker listener is set before any markers
        /// are added.
        /// </summary>
        public void OnMapReady(GoogleMap map) {
            _map = map;
            _map.SetOnMarkerClickListener(this);
            
            RenderTripOverlay();
        }
        
        public void OnMapLoaded() {
            // Bounds-based camera moves need the map to have its size, hence waiting for load;
            // padding is 10% of screen height, e.g. 192 px on a 1920 px tall screen.
            _map.MoveCamera(CameraUpdateFactory.NewLatLngBounds(_mapBounds, (int) (Resources.DisplayMetrics.HeightPixels * 0.1)));
        }
        
        public bool OnMarkerClick(Marker marker) {
            // Returning true consumes the click, so the map's default handling (moving the camera)
            // does not run; the info window is shown by hand instead.
            marker.ShowInfoWindow();
            return true;
        }

        private void SetupUi() {
            try {
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_back_arrow);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                var assetName = _asset != null ? _asset.Name : "Unknown asset";
                _txtToolbarTitle.Text = $"Manage Trip - {assetName}";
                _txtToolbarTitle.Click += (sender, args) => OnBackPressed();

                // trip general
                var tripStartDateTime = _trip.StartTimeUtc.ToLocalTime();
                // Day name from the DayOfWeek enum and the month abbreviation from the invariant
                // culture, so both are English whatever the device language.
                _txtDate.Text = $"{tripStartDateTime.DayOfWeek} {tripStartDateTime.Day} {tripStartDateTime.ToString("MMM", CultureInfo.InvariantCulture)} {tripStartDateTime.Year}";
                _txtTimeStart.Text = tripStartDateTime.ToString("HH:mm");

                // The stored end time is preferred; otherwise the end is derived from start plus
                // DurationSeconds, e.g. 5400 s gives an end 90 minutes after the start and a
                // humanized 1h30 duration. With neither, both fields keep their layout text.
                if (_trip.EndTimeUtc != null) {
                    _txtTimeEnd.Text = _trip.EndTimeUtc?.ToLocalTime().ToString("HH:mm");
                    _txtDuration.Text = TimeSpanHumanizer.HumanizeTimespan((TimeSpan) (_trip.EndTimeUtc - _trip.StartTimeUtc));
                } else if (_trip.DurationSeconds != null) {
                    _txtTimeEnd.Text = _trip.StartTimeUtc.ToLocalTime().AddSeconds((double) _trip.DurationSeconds).ToString("HH:mm");
                    _txtDuration.Text = TimeSpanHumanizer.HumanizeTimespan(TimeSpan.FromSeconds((long) _trip.DurationSeconds));
                }

                if (_trip.DistanceMeters != null) {
                    if (_user.UseImperialDistance) {
                        // 0.00062137 miles per metre: 16093 m becomes 9.9997, shown as "10.00 mi".
                        // Zero or negative distances skip formatting and show "0 mi".
                        _txtDistance.Text = (_trip.DistanceMeters > 0 ? $"{String.Format(new NumberFormatInfo { NumberGroupSeparator = $"{_user.GroupSeparator}", NumberDecimalSeparator = $"{_user.DecimalSeparator}" }, _decimalValueSpecifier, (_trip.DistanceMeters * 0.00062137))} mi" : "0 mi");    
                    } else {
                        // Metres to kilometres, e.g. 12340 m is shown as "12.34 km" with the
                        // default separators.
                        _txtDistance.Text = (_trip.DistanceMeters > 0 ? $"{String.Format(new NumberFormatInfo { NumberGroupSeparator = $"{_user.GroupSeparator}", NumberDecimalSeparator = $"{_user.DecimalSeparator}" }, _decimalValueSpecifier, (_trip.DistanceMeters * 0.001))} km" : "0 km");
                    }
                    
                } else {
                    _txtDistance.Text = _user.UseImperialDistance ? "0 mi" : "0 km";
                }

                _txtDriver.Text = _trip.DriverName;
                _txtFrom.Text = _trip.StartLocation;
                _txtTo.Text = _trip.EndLocation;

                // Styling is refreshed here only for business trips; a private trip keeps whatever
                // styling the buttons start with.
                if (_trip.IsBusiness) {
                    UpdateDesignationButtonStyling();
                }

                _btnPrivate.Click += btnPrivate_OnClick;
                _btnBusiness.Click += btnBusiness_OnClick;

                // The Done key is labelled "Update", but pressing it only hides the keyboard; the
                // text is saved in OnBackPressed.
                _edtComment.SetImeActionLabel("Update", ImeAction.Done);
                _edtComment.Text = _trip.Comment;
                _edtComment.EditorAction += edtComment_OnEditorAction;

                if (_asset != null) {
                    // Loads this asset's trips over the last Time.HoursInMonth hours to fill the
                    // comment suggestions; skipped when the asset is unknown.
                    SharedUi.LoadAssetTrips(
                        this,
                        Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                        _asset.Id,
                        DateTime.UtcNow.AddHours(-Time.HoursInMonth),
                        DateTime.UtcNow,
                        false,
                        LoadAssetTrips_onError,
                        LoadAssetTrips_onLoaded
                    );
                }

                // project selection
                if (UserProvider.CanAccessProjects() && OrganisationProvider.HasProjectFunctionality() && _projects.Count > 0) {
                    // The placeholder uses id -1, which spnProject_OnItemSelected treats as "send
                    // nothing".
                    var noProject = new Project { Name = "No project assigned", ProjectId = -1 };
                    _projects.Insert(0, noProject);
                    PopulateSpinner(_spnProject, _projects.Select(x => x.Name).ToList());

                    // Trips with no project (id 0 or less) leave the spinner on the placeholder at
                    // index 0.
                    if (_trip.ProjectId > 0) {
                        _spnProject.SetSelection(_projects.IndexOf(_projects.FirstOrDefault(t => t.ProjectId == _trip.ProjectId)));
                    }
                    
                    // Attached after SetSelection; the first event that follows is still absorbed
                    // by _isInitialProjectLoad.
                    _spnProject.ItemSelected += spnProject_OnItemSelected;
                } else {
                    _lytProject.Visibility = Android.Views.ViewStates.Gone;
                }

                // trip type selection
                if (UserProvider.CanAccessTripTypes() && OrganisationProvider.HasTripTypeFunctionality() && _tripTypes.Count > 0) {
                    // Same placeholder scheme as for projects, with id -1 ignored by
                    // spnTripType_OnItemSelected.
                    var noTripType = new TripType { Name = "No trip type assigned", TripTypeId = -1 };
                    _tripTypes.Insert(0, noTripType);
                    PopulateSpinner(_spnTripType, _tripTypes.Select(x => x.Name).ToList());

                    if (_trip.TripTypeId > 0) {
                        _spnTripType.SetSelection(_tripTypes.IndexOf(_tripTypes.FirstOrDefault(t => t.TripTypeId == _trip.TripTypeId)));
                    }
                    
                    _spnTripType.ItemSelected += spnTripType_OnItemSelected;
                } else {
                    _lytTripType.Visibility = Android.Views.ViewStates.Gone;
                }
                
                // With no map fragment in the layout nothing is drawn and the map callbacks never
                // fire.
                _mapFragment?.GetMapAsync(this);
            } catch (Exception ex) {
                // Any failure during setup shows a dialog whose dismissal logs the exception and
                // signs the user out.
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(ex));
            }
        }

        private void spnTripType_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e) {
            // prevent it from updating trip type when populating screen
            if (_isInitialTripTypeLoad) {
                _isInitialTripTypeLoad = false;
                return;
            }

            // e.Position indexes _tripTypes directly; this is valid because the spinner items were
            // built from the same list in the same order, placeholder included.
            var tripType = _tripTypes.ElementAt(e.Position);

            // do not update if user changes back to no trip type
            if (tripType.TripTypeId == -1) {
                return;
            }

            _trip.TripTypeId = tripType.TripTypeId;

            SharedUi.UpdateTripType(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _trip.TripId, tripType.TripTypeId, UpdateTripType_OnError, UpdateTripType_OnUpdated);

            // if required, update trip designation
            if (tripType.IsBusiness.HasValue && _trip.IsBusiness != tripType.IsBusiness) {
                if (tripType.IsBusiness.Value) {
                    btnBusiness_OnClick(null, null);
                } else {
                    btnPrivate_OnClick(null, null);
                }
            }
        }

        private void spnProject_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e) {
            // prevent it from updating project when populating screen
            if (_isInitialProjectLoad) {
                _isInitialProjectLoad = false;
                return;
            }

            // As with trip types, the spinner position maps straight onto _projects because the
            // adapter was built from this list.
            var project = _projects.ElementAt(e.Position);

            // do not update if user changes back to no project
            if (project.ProjectId == -1) {
                return;
            }

            _trip.ProjectId = project.ProjectId;

            SharedUi.UpdateTripProject(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _trip.TripId, project.ProjectId, UpdateTripProject_OnError, UpdatedTripProject_OnUpdated);
        }

        private void edtComment_OnEditorAction(object sender, TextView.EditorActionEventArgs e) {
            // Only the Done action is handled, and it only hides the keyboard.
            if (e.ActionId != ImeAction.Done) {
                return;
            }

            PlatformUi.HideKeyboard(this);
        }

        private void UpdatedTripProject_OnUpdated(bool isUpdated) {
            // isUpdated is not read; the event is tracked every time SharedUi reports completion.
            Analytics.TrackEvent("Trip project updated");
        }

        private void UpdateTripProject_OnError(Exception ex) {
            PlatformUi.ShowInformation(this, "Unable to update trip project", "Error", () => LogExceptionAndSignOut(ex));
        }

        private void btnBusiness_OnClick(object sender, EventArgs e) {
            // Does nothing when the trip is already business, so repeated taps send no requests.
            if (_trip.IsBusiness) {
                return;
            }

            // The local flag changes before the request, so UpdateDesignationButtonStyling at once
            // reflects the new choice.
            _trip.IsBusiness = true;

            SharedUi.UpdateTripDesignation(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _trip.TripId, true, UpdateTripDesignation_OnError, UpdateTripDesignation_OnUpdated);
            UpdateDesignationButtonStyling();
        }

        private void btnPrivate_OnClick(object sender, EventArgs e) {
            // Does nothing when the trip is already private, mirroring btnBusiness_OnClick.
            if (!_trip.IsBusiness) {
                return;
            }

            _trip.IsBusiness = false;

            SharedUi.UpdateTripDesignation(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _trip.TripId, false, UpdateTripDesignation_OnError, UpdateTripDesignation_OnUpdated);
            UpdateDesignationButtonStyling();
        }

        private void UpdateTripDesignation_OnUpdated(bool isUpdated) {
            Analytics.TrackEvent("Trip designation updated");
        }

        private void UpdateTripDesignation_OnError(Exception ex) {
            PlatformUi.ShowInformation(this, "Unable to update trip designation", "Error", () => LogExceptionAndSignOut(ex));
        }

        private void UpdateTripType_OnUpdated(bool isUpdated) {
            Analytics.TrackEvent("Trip type updated");
        }

        private void UpdateTripType_OnError(Exception ex) {
            PlatformUi.ShowInformation(this, "Unable to update trip type", "Error", () => LogExceptionAndSignOut(ex));
        }
        
        /// <summary>
        /// Padding values are in pixels; the drop-down uses the checked list item layout, so the
        /// current choice is marked.
        /// </summary>
        private void PopulateSpinner(Spinner targetSpinner, IList<string> spinnerItems) {
            targetSpinner.SetPadding(0, 5, 5, 5);

            var spinnerAdapter = new ArrayAdapter<string>(this, Resource.Layout.SimpleSpinnerItem, spinnerItems);
            spinnerAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleListItemChecked);

            targetSpinner.Adapter = spinnerAdapter;
        }

        /// <summary>
        /// The selected button gets a gray_3 background with white text and the other a gray_5
        /// background with gray_3 text, driven only by _trip.IsBusiness.
        /// </summary>
        private void UpdateDesignationButtonStyling() {
            Android.Graphics.Drawables.Drawable tintPrivateBg;
            Android.Graphics.Drawables.Drawable tintBusinessBg;
            
            if (_trip.IsBusiness) {
                tintPrivateBg = StyleHelper.SetTint(_btnPrivate.Background, ContextCompat.GetColor(this, Resource.Color.gray_5));
                tintBusinessBg = StyleHelper.SetTint(_btnBusiness.Background, ContextCompat.GetColor(this, Resource.Color.gray_3));
                
                _btnPrivate.Background = tintPrivateBg;
                _btnBusiness.Background = tintBusinessBg;
                
                _btnPrivate.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.gray_3)));
                _btnBusiness.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.white)));
                
            } else {
                tintPrivateBg = StyleHelper.SetTint(_btnPrivate.Background, ContextCompat.GetColor(this, Resource.Color.gray_3));
                tintBusinessBg = StyleHelper.SetTint(_btnBusiness.Background, ContextCompat.GetColor(this, Resource.Color.gray_5));
                
                _btnPrivate.Background = tintPrivateBg;
                _btnBusiness.Background = tintBusinessBg;
                
                _btnBusiness.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.gray_3)));
                // The private branch also sets background colours directly after applying the
                // tinted drawables.
                _btnBusiness.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.gray_5)));
                
                _btnPrivate.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.white)));
                _btnPrivate.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.gray_3)));
            };
        }

        private void RenderTripOverlay() {
            // Without a start coordinate nothing is drawn and OnMapLoaded is never registered, so
            // the camera is not fitted to the trip.
            if (_trip.StartLatitude == null || _trip.StartLongitude == null) {
                return;
            }
            
            // Trip coordinates are stored as degrees scaled by 10^7, e.g. 515000000 becomes 51.5;
            // the route points need no scaling.
            var tripStartPosition = new LatLng((double) _trip.StartLatitude * 0.0000001, (double) _trip.StartLongitude * 0.0000001);
            // The icon is looked up by resource name at runtime in the app package.
            var tripStartIcon = BitmapDescriptorFactory.FromResource(Resources.GetIdentifier($"drawable/classic_stationary", null, this.ApplicationContext.PackageName));
            // ReSharper disable once UseObjectOrCollectionInitializer
            var tripStartOption = new MarkerOptions();
            tripStartOption.SetPosition(tripStartPosition);
            tripStartOption.SetIcon(tripStartIcon);
            tripStartOption.Anchor(0.5f, 0.5f);
            tripStartOption.SetTitle("Start");
            var tripStart = _map.AddMarker(tripStartOption);

            // Every marker and route point is added to this builder so the camera can fit the
            // whole trip; the start marker guarantees at least one point.
            var builder = new LatLngBounds.Builder();
            builder.Include(tripStart.Position);

            if (_tripPoints != null && _tripPoints.Length > 0) {
                var points = new PolylineOptions().InvokeColor((int) Android.Graphics.Color.Red).InvokeWidth(10).Visible(true);
                foreach (var point in _tripPoints) {
                    var latLng = new LatLng(point[0], point[1]);
                    points.Add(latLng);
                    builder.Include(latLng);
                }

                _map.AddPolyline(points);
            }

            if (_trip.EndLatitude != null && _trip.EndLongitude != null) {
                var tripEndPosition = new LatLng((double) _trip.EndLatitude * 0.0000001, (double) _trip.EndLongitude * 0.0000001);
                var tripEndIcon = BitmapDescriptorFactory.FromResource(Resources.GetIdentifier($"drawable/classic_stop", null, this.ApplicationContext.PackageName));
                // ReSharper disable once UseObjectOrCollectionInitializer
                var tripEndOption = new MarkerOptions();
                tripEndOption.SetPosition(tripEndPosition);
                tripEndOption.SetIcon(tripEndIcon);
                tripEndOption.Anchor(0.5f, 0.5f);
                tripEndOption.SetTitle("End");
                var tripEnd = _map.AddMarker(tripEndOption);

                builder.Include(tripEnd.Position);
                
            }
            else if (_tripPoints != null && _tripPoints.Length > 0 && _asset != null) { // add an asset icon if trip is currently running
                var lastPointOfTrip = _tripPoints.Last();
            
                var tripAssetPosition = new LatLng(lastPointOfTrip[0], lastPointOfTrip[1]);
                var tripAssetIcon = BitmapDescriptorFactory.FromResource(Resources.GetIdentifier($"drawable/classic_{_asset.IconName}", null, this.ApplicationContext.PackageName));
                // ReSharper disable once UseObjectOrCollectionInitializer
                var tripAssetOption = new MarkerOptions();
                tripAssetOption.SetPosition(tripAssetPosition);
                tripAssetOption.SetIcon(tripAssetIcon);
                tripAssetOption.Anchor(0.5f, 0.5f);
                tripAssetOption.SetTitle("Current");
                var tripAsset = _map.AddMarker(tripAssetOption);

                builder.Include(tripAsset.Position);
            }

            // OnMapLoaded uses this variable to center the map
            _mapBounds = builder.Build();

            // Registering last ensures _mapBounds is set before the camera move can run.
            _map.SetOnMapLoadedCallback(this);
        }
        
        private void LoadAssetTrips_onLoaded(List<Trip> assetTrips) {
            // Ranks past comments by how often each was used, then by text. Blank ones are
            // dropped, and each distinct string appears once, with case-sensitive matching; e.g.
            // ["Site visit", "Depot", "Site visit"] gives ["Site visit", "Depot"].
            var comments = assetTrips
                .Select(a => a.Comment)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .GroupBy(c => c)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.First())
                .SelectMany(g => g.Distinct())
                .ToList();

            // Set as the AutoCompleteTextView adapter, so the ranked comments show as suggestions
            // while the user types.
            var commentsAdapter = new ArrayAdapter<string>(this, Resource.Layout.SimpleSpinnerDropDownItem, comments);
            _edtComment.Adapter = commentsAdapter;
        }

        private void LoadAssetTrips_onError(Exception ex) {
            // Failing to load suggestions also goes through the same dialog-then-sign-out path as
            // the other errors.
            PlatformUi.ShowInformation(this, "Unable to load user trip comments", "Error", () => LogExceptionAndSignOut(ex));
        }
    }
}
