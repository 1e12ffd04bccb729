/*
 * Points an on-screen arrow toward an asset's last known coordinates and shows the distance to it.
 * The asset arrives as JSON in the "SerializedParameter" extra and is returned the same way as the
 * result when the user goes back. Three timers drive the screen. Every 100 ms the compass heading
 * and the latest bearing rotate the pointer. Every 5 s the device location refreshes that bearing
 * and the distance. Every 5 s while online, the asset is reloaded and its navigation inputs
 * re-rendered. Timers are disposed in OnPause and restarted on a later resume. A location failure
 * toggles the compass and stops further location lookups.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Unity;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using User = DrataNix.Mobile.Core.Model.User;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = StyleHelper.MainThemeName, ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetRadarActivity : BaseActivity, View.IOnClickListener
    {
        private IUserProvider _userProvider;
        private User _user;
        private AssetDetailed _asset;
        /// <summary>
        /// Set in OnPause. OnResume restarts the timers only when it is true, because OnCreate has
        /// already started them.
        /// </summary>
        private bool _wasInBackground;
        /// <summary>
        /// Starts false, so the toggle made in SetupUi expands the inputs list.
        /// </summary>
        private bool _bottomMenuExpanded;
        /// <summary>
        /// Toggled in OnCreate, on back press unless a location failure has occurred, and once in
        /// LocationServiceFailure.
        /// </summary>
        private readonly DeviceCompass _compass = new DeviceCompass();
        private Timer _timerCompass;
        private Timer _timerLocation;
        private Timer _timerAsset;
        private const int CompassTimerRefreshMilliseconds = 100;
        private const int LocationTimerRefreshMilliseconds = 5000;
        private const int TimerAssetRefreshMilliseconds = 5000;
        /// <summary>
        /// The pointer angle in degrees within [0, 360) that the last animation aimed for. Each new
        /// animation starts from it.
        /// </summary>
        private float _lastNavRotation;
        /// <summary>
        /// Bearing from the device to the asset, from the latest successful location lookup. It
        /// stays 0 until the first lookup succeeds.
        /// </summary>
        private float _lastTargetBearing;
        /// <summary>
        /// Set only by LocationServiceFailure and never cleared. It blocks further lookups and
        /// stops back press from toggling the compass again.
        /// </summary>
        private bool _locationFailure;

        private TextView _txtBack;
        private TextView _txtAssetName;
        private TextView _txtDistanceToAsset;
        private ImageView _imgNavPointer;
        private ListView _lstAssetInputs;
        private Toolbar _tlbBottomToolbar;
        private ImageButton _btnToolbarRightItem;

        #region Page Events & Methods

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Xamarin.Essentials needs this initialisation before Geolocation and Connectivity are
            // used below.
            Xamarin.Essentials.Platform.Init(this, bundle);
            SetContentView(Resource.Layout.AssetRadarLayout);

            _userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>();

            _user = _userProvider.GetAuthenticatedUser();
            // The asset must carry NavigationInputs, which are read by InputListExpandedHeight
            // during SetupUi.
            _asset = JsonConvert.DeserializeObject<AssetDetailed>(Intent.GetStringExtra("SerializedParameter"));

            _txtBack = FindViewById<TextView>(Resource.Id.txtBack);
            _lstAssetInputs = FindViewById<ListView>(Resource.Id.lstAssetInputs);
            _txtDistanceToAsset = FindViewById<TextView>(Resource.Id.txtDistanceToAsset);
            _imgNavPointer = FindViewById<ImageView>(Resource.Id.imgNavPointer);
            _txtAssetName = FindViewById<TextView>(Resource.Id.txtAssetName);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btnToolbarRightItem);

            try
            {
                SetupUi();
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
            _compass.ToggleCompass();

            // Running this once in order to populate latest values on the first render
            GetDeviceLocationAsync();

            // And starting its counterpart to populate updated values based on interval defined
            StartTimerCompass();

            StartTimerLocation();
            StartTimerAsset();
        }

        public override void OnBackPressed()
        {
            // After a failure, LocationServiceFailure has already toggled the compass, so toggling
            // it here as well is skipped.
            if (!_locationFailure)
                _compass.ToggleCompass();

            // Returns the asset under the same key it arrived with, including any refreshed data
            // from the asset timer.
            var returnIntent = new Intent(this, typeof(AssetRadarActivity));
            returnIntent.PutExtra("SerializedParameter", JsonConvert.SerializeObject(_asset));
            SetResult(Result.Ok, returnIntent);

            base.OnBackPressed();
            Finish();
        }

        protected override void OnResume()
        {
            base.OnResume();
            SharedUi.ConfigureDispatchStatusIcon(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _btnToolbarRightItem);

            // The first resume follows OnCreate, where the timers were just started. They are
            // restarted only after OnPause has disposed them.
            if (!_wasInBackground) return;

            StartTimerLocation();
            StartTimerCompass();
            StartTimerAsset();
        }

        protected override void OnPause()
        {
            base.OnPause();
            StopTimer();
            _wasInBackground = true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Private Methods

        private void SetupUi()
        {
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_action_back, Resource.Color.styleBaseHighlightDarkGrey));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _tlbBottomToolbar = FindViewById<Toolbar>(Resource.Id.tlbBottomToolbar);
            _tlbBottomToolbar.InflateMenu(Resource.Menu.AssetRadarBottomMenu);
            _tlbBottomToolbar.MenuItemClick += bottomToolbar_OnMenuItemClick;

            // Because _bottomMenuExpanded starts false, this call expands the list and shows the
            // down-arrow icon.
            ToggleAssetDetails(_tlbBottomToolbar.Menu.GetItem(0));
            _txtAssetName.Text = _asset.Name;
            _txtAssetName.SetOnClickListener(this);

            // Starts the list at zero height so the expand animation grows it from nothing.
            _lstAssetInputs.LayoutParameters.Height = 0;

            _txtBack.Click += (sender, args) => { OnBackPressed(); };
        }

        private async Task GetDeviceLocationAsync()
        {
            // Once a failure has shown its dialog, later timer ticks return here instead of
            // showing the message every 5 s.
            if (_locationFailure) return;

            try
            {
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));

                // With no location fix, or an asset without both coordinates, the previous bearing
                // and distance text are kept.
                if (location == null || !_asset.LastLatitude.HasValue || !_asset.LastLongitude.HasValue) return;

                _lastTargetBearing = (float)new Coordinates(location.Latitude, location.Longitude).AngleTo(new Coordinates((double)_asset.LastLatitude.Value, (double)_asset.LastLongitude.Value));

                var distanceToAsset = UnitConverters.CoordinatesToKilometers(location.Latitude, location.Longitude, (double)_asset.LastLatitude.Value, (double)_asset.LastLongitude.Value);

                // Beyond 5 km the distance is shown in whole kilometres or miles; otherwise it is
                // shown in metres or feet. The int cast truncates, so 12.7 km shows "12 km" and
                // 0.4567 km becomes 456.7 m, which shows "456 m".
                if (distanceToAsset > 5)
                {
                    var format = _user.UseImperialDistance ? UnitConverters.KilometersToMiles(distanceToAsset) : distanceToAsset;
                    var finalFormat = ((int)format) + (_user.UseImperialDistance ? " mi" : " km");
                    _txtDistanceToAsset.Text = finalFormat;
                }
                else
                {
                    var format = _user.UseImperialDistance ? UnitConverters.MetersToInternationalFeet(distanceToAsset * 1000) : distanceToAsset * 1000;
                    var finalFormat = ((int)format) + (_user.UseImperialDistance ? " ft" : " m");
                    _txtDistanceToAsset.Text = finalFormat;
                }
            }
            catch (FeatureNotSupportedException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Your device does not support location services required for this feature.", this.PackageManager.GetApplicationLabel(this.ApplicationInfo));
            }
            catch (FeatureNotEnabledException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have enabled location services.", this.PackageManager.GetApplicationLabel(this.ApplicationInfo));
            }
            catch (PermissionException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have granted the required location permissions. Restart the application to prompt the permission request.", this.PackageManager.GetApplicationLabel(this.ApplicationInfo));
            }
            catch (Exception)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.", this.PackageManager.GetApplicationLabel(this.ApplicationInfo));
            }
        }

        private void LocationServiceFailure()
        {
            // Sets the view's own rotation from the last animated angle; a last angle of 90 gives
            // 270.
            _imgNavPointer.Rotation = 360 - (_lastNavRotation % 360);
            _compass.ToggleCompass();
            _locationFailure = true;
        }

        private void UpdateCompass()
        {
            // Target pointer angle is the bearing minus the heading, shifted into [0, 360). For a
            // bearing of 30 and a heading of 350: (30 - 350 + 360) % 360 = 40. difference is the
            // clockwise gap from the last angle, and realdiff is the shortest gap, from 0 to 180.
            // For last 350 and new 10: difference = 20, and realdiff = 180 - |340 - 180| = 20.
            float myNavRotation = (_lastTargetBearing - (float)_compass.Heading + 360) % 360;
            float difference = (myNavRotation - _lastNavRotation + 360) % 360;
            float realdiff = (180 - Math.Abs((Math.Abs(myNavRotation - _lastNavRotation) % 360) - 180));

            // Changes within half a degree are ignored to avoid jitter on each 100 ms tick.
            if (myNavRotation >= _lastNavRotation - 0.5f && myNavRotation <= _lastNavRotation + 0.5f) return;

            // Below 180 the target is reached faster clockwise, so the pointer turns by +realdiff;
            // otherwise it turns by -realdiff. From 350 to 10 it animates from 350 to 370 rather
            // than back through 180.
            if (difference < 180)
            {
                // Pivots on the image centre. A 95 ms duration lets each turn finish just before
                // the next 100 ms tick, and FillAfter keeps the end angle shown.
                var animation = new RotateAnimation(_lastNavRotation, _lastNavRotation + realdiff, Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f)
                {
                    Interpolator = new LinearInterpolator(), FillAfter = true, Duration = 95
                };
                _imgNavPointer.StartAnimation(animation);
            }
            else
            {
                var animation = new RotateAnimation(_lastNavRotation, _lastNavRotation - realdiff, Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f)
                {
                    Interpolator = new LinearInterpolator(), FillAfter = true, Duration = 95
                };
                _imgNavPointer.StartAnimation(animation);
            }

            // Stores the normalised angle, so 370 is kept as 10. The next animation starts there,
            // which is the same visual position.
            _lastNavRotation = myNavRotation;
        }

        private void StopTimer()
        {
            // Disposing stops further callbacks. The null checks cover timers that were never
            // started.
            _timerCompass?.Dispose();
            _timerLocation?.Dispose();
            _timerAsset?.Dispose();
        }

        // Refreshes device location to the interval defined
        private void StartTimerLocation() => _timerLocation = new Timer(state => { RunOnUiThread(() =>
        {
            GetDeviceLocationAsync();
        }); }, null, 0, LocationTimerRefreshMilliseconds);

        // Refreshes phone compass to the interval defined
        private void StartTimerCompass() => _timerCompass = new Timer(state => { RunOnUiThread(UpdateCompass); }, null, 0, CompassTimerRefreshMilliseconds);

        // Updates asset status to the interval defined
        private void StartTimerAsset() => _timerAsset = new Timer(state => { RunOnUiThread(() =>
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet) return;

            // Skipped while offline. Each tick forces a fresh load of this asset by id and reports
            // to the two handlers below.
            SharedUi.LoadDetailedAsset(this, isOnline: true, _asset.Id, forceRefresh: true, LoadDetailedAsset_onError, LoadDetailedAsset_onLoaded, null, false);
        }); }, null, 0, TimerAssetRefreshMilliseconds);

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void LoadDetailedAsset_onLoaded(AssetDetailed asset)
        {
            // Replacing the asset means the next location tick measures to its new coordinates,
            // and back press returns it.
            _asset = asset;
            RunOnUiThread(RenderInputList);
        }

        /// <summary>
        /// Flips the list between collapsed and expanded by animating its height between 0 and
        /// InputListExpandedHeight over 200 ms. The icon shows the direction of the next toggle,
        /// and a null menu item only skips the icon change.
        /// </summary>
        public void ToggleAssetDetails(IMenuItem menuItem)
        {
            ValueAnimator slideAnimator;

            if (_bottomMenuExpanded)
            {
                menuItem?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_up, Resource.Color.styleBaseHighlightDarkGrey));
                _bottomMenuExpanded = false;
                slideAnimator = ValueAnimator.OfInt(InputListExpandedHeight(), 0);
            }
            else
            {
                menuItem?.SetIcon(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_down, Resource.Color.styleBaseHighlightDarkGrey));
                _bottomMenuExpanded = true;
                slideAnimator = ValueAnimator.OfInt(0, InputListExpandedHeight());
            }

            /* We use an update listener which listens to each tick
            * and manually updates the height of the view  */
            slideAnimator.Update += (send, e) =>
            {
                _lstAssetInputs.LayoutParameters.Height = (int)e.Animation.AnimatedValue;
                _lstAssetInputs.RequestLayout();
            };

            slideAnimator.SetDuration(200);
            slideAnimator.Start();
        }

        private int InputListExpandedHeight()
        {
            // The list is capped at half the screen height minus 172 px, with 35 dp per input row.
            // On a 1920 px screen at density 3 with 4 inputs: limit 788, rows 420, so the result
            // is 420. With 10 inputs the rows need 1050, so the result is 788.
            var heightLimit = Resources.DisplayMetrics.HeightPixels / 2 - 172;
            var heightInputRows = Convert.ToInt32(35 * _asset.NavigationInputs.Count * Resources.DisplayMetrics.Density);
            return heightLimit <= heightInputRows ? heightLimit : heightInputRows;
        }

        private void RenderInputList()
        {
            // The adapter is created once, with the first list, and later reloads only refresh its
            // contents.
            if (_lstAssetInputs.Adapter == null) _lstAssetInputs.Adapter = new AssetInputsListAdapter(this, _asset.NavigationInputs);
            ((AssetInputsListAdapter)_lstAssetInputs.Adapter).Refresh(_asset.NavigationInputs);
        }

        private void bottomToolbar_OnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs menuItemClickEventArgs)
        {
            ToggleAssetDetails(menuItemClickEventArgs.Item);
        }

        /// <summary>
        /// Registered in SetupUi only on the asset name. It uses the first bottom menu item so that
        /// item's icon stays in step with the list.
        /// </summary>
        public void OnClick(View v)
        {
            ToggleAssetDetails(_tlbBottomToolbar.Menu.GetItem(0));
        }

        #endregion
    }
}
