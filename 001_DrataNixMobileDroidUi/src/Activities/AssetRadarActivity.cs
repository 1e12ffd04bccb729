/*
 * Points an on-screen arrow from the device toward an asset's last known position and shows the
 * distance to it. The asset arrives as JSON in the "SerializedParameter" extra and is sent back
 * the same way on back. Three System.Threading timers drive the screen, and each one hands its
 * work to the UI thread. Every 100 ms the arrow turns using the compass heading and the last
 * computed bearing. Every 5000 ms the device location is read again to update bearing and
 * distance. Every 5000 ms, when internet access is reported, the asset is reloaded and its
 * navigation inputs are shown again in a list that can be expanded or collapsed. OnPause disposes
 * the timers and OnResume recreates them.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Java.Interop;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using Xamarin.Essentials;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure.Dialogs;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using User = DrataNix.Mobile.Core.Model.User;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using Timer = System.Threading.Timer;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AssetRadarActivity : BaseActivity, View.IOnClickListener
    {
        private IUserProvider _userProvider;
        private User _user;
        private AssetDetailed _asset;
        private readonly DeviceCompass _compass = new DeviceCompass();
        private bool _wasInBackground = false;
        private bool _bottomMenuExpanded = false;

        private Timer _timerCompass;
        private Timer _timerLocation;
        private Timer _timerAsset;

        /// <summary>
        /// Timer periods in milliseconds. The compass period is just above the 95 ms arrow
        /// animation.
        /// </summary>
        private const int CompassTimerRefreshMilliseconds = 100;
        private const int LocationTimerRefreshMilliseconds = 5000;
        private const int TimerAssetRefreshMilliseconds = 5000;

        /// <summary>
        /// The arrow's angle in degrees, kept in the range 0 to 360, as of the last animation
        /// UpdateCompass started.
        /// </summary>
        private float _lastNavRotation;
        /// <summary>
        /// Bearing from the device to the asset, taken from the last successful location fix and
        /// read by every compass tick.
        /// </summary>
        private float _lastTargetBearing;
        /// <summary>
        /// Once true, GetDeviceLocationAsync returns at once, and back navigation skips its compass
        /// toggle because LocationServiceFailure already toggled it.
        /// </summary>
        private bool _locationFailure;

        //UI
        private TextView _txtBack;
        private TextView _txtAssetName;
        private TextView _txtDistanceToAsset;
        private ImageView _imgNavPointer;
        private ListView _lstAssetInputs;
        private Toolbar _tlbBottomToolbar;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Platform.Init(this, bundle);
            SetContentView(Resource.Layout.AssetRadar);

            _userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>();
            _user = _userProvider.GetAuthenticatedUser();
            _asset = JsonConvert.DeserializeObject<AssetDetailed>(Intent.GetStringExtra("SerializedParameter"));

            _txtBack = FindViewById<TextView>(Resource.Id.txtBack);
            _lstAssetInputs = FindViewById<ListView>(Resource.Id.lstAssetInputs);
            _txtDistanceToAsset = FindViewById<TextView>(Resource.Id.txtDistanceToAsset);
            _imgNavPointer = FindViewById<ImageView>(Resource.Id.imgNavPointer);
            _txtAssetName = FindViewById<TextView>(Resource.Id.txtAssetName);

            try
            {
                SetupUi();
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }

            // The location call is not awaited. Each timer starts with a due time of 0, so its
            // first tick runs at once.
            _compass.ToggleCompass();
            GetDeviceLocationAsync();
            StartTimerCompass();
            StartTimerLocation();
            StartTimerAsset();
        }

        public override void OnBackPressed()
        {
            if (!_locationFailure)
                _compass.ToggleCompass();

            // Returns the current asset, which the asset timer may have refreshed, to the calling
            // screen as JSON.
            var intent = new Intent(this, typeof(AssetRadarActivity));
            intent.PutExtra("SerializedParameter", JsonConvert.SerializeObject(_asset));
            SetResult(Result.Ok, intent);
            base.OnBackPressed();
            Finish();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // On the first resume the timers from OnCreate are still running. After any OnPause
            // has disposed them, every later resume recreates them, because the flag is never set
            // back to false.
            if (!_wasInBackground)
            {
                return;
            }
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

        private void SetupUi()
        {
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Mipmap.ic_back);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _tlbBottomToolbar = FindViewById<Toolbar>(Resource.Id.tlbBottomToolbar);
            _tlbBottomToolbar.InflateMenu(Resource.Menu.MapBottomMenu);
            _tlbBottomToolbar.MenuItemClick += bottomToolbar_OnMenuItemClick;
            // _bottomMenuExpanded starts false, so this call expands the list. It starts a 200 ms
            // animation from 0 up to the height InputListExpandedHeight computes.
            ToggleAssetDetails(_tlbBottomToolbar.Menu.GetItem(0));

            _txtAssetName.Text = _asset.Name;
            _txtAssetName.SetOnClickListener(this);

            // Sets the list to zero height before the first animation frame. Later frames then set
            // the height from the animator.
            _lstAssetInputs.LayoutParameters.Height = 0;

            _txtBack.Click += (sender, args) =>
            {
                OnBackPressed();
            };
        }

        /// <summary>
        /// The timer calls this without awaiting it. Every failure is caught here and routed to
        /// LocationServiceFailure with a message.
        /// </summary>
        private async Task GetDeviceLocationAsync()
        {
            if (_locationFailure)
            {
                return;
            }

            try
            {
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best));
                if (location != null)
                {
                    // If the asset has no last coordinates, bearing and distance keep their
                    // previous values.
                    if (_asset.LastLatitude != null && _asset.LastLongitude != null)
                    {
                        _lastTargetBearing = (float)new Coordinates(location.Latitude, location.Longitude).AngleTo(new Coordinates(_asset.LastLatitude.Value, _asset.LastLongitude.Value));
                        double distanceTo = new Coordinates(location.Latitude, location.Longitude).DistanceTo(new Coordinates(_asset.LastLatitude.Value, _asset.LastLongitude.Value), UnitOfLength.Meters);
                        // Above 5000 m the distance is shown in whole km or mi. Otherwise it is
                        // shown in whole m or ft. The int cast truncates, so 850.6 m shows "850
                        // m".
                        if (distanceTo > 5000)
                        {
                            _txtDistanceToAsset.Text = ((int)Units.ConvertFromMeters(distanceTo, _user.UseImperialDistance)).ToString() + (_user.UseImperialDistance ? " mi" : " km");
                        }
                        else
                        {
                            _txtDistanceToAsset.Text = (_user.UseImperialDistance ? ((int)Units.ConvertMetresToFeet(distanceTo)).ToString() : ((int)distanceTo).ToString()) + (_user.UseImperialDistance ? " ft" : " m");
                        }
                    }
                }
            }
            catch (FeatureNotSupportedException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Your device does not support location services required for this feature.", PackageManager.GetApplicationLabel(ApplicationInfo));
            }
            catch (FeatureNotEnabledException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have enabled location services.", PackageManager.GetApplicationLabel(ApplicationInfo));
            }
            catch (PermissionException)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have granted the required location permissions. Restart the application to prompt the permission request.", PackageManager.GetApplicationLabel(ApplicationInfo));
            }
            catch (Exception)
            {
                LocationServiceFailure();
                PlatformUi.ShowInformation(this, "Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.", PackageManager.GetApplicationLabel(ApplicationInfo));
            }
        }

        /// <summary>
        /// Stops the arrow's motion and sets a fixed rotation of 360 minus the last angle. A last
        /// angle of 90 gives 270. The compass is toggled and the flag stops further location reads.
        /// </summary>
        private void LocationServiceFailure()
        {
            _imgNavPointer.Rotation = (360 - (_lastNavRotation % 360));
            _compass.ToggleCompass();
            _locationFailure = true;
        }

        private void UpdateCompass()
        {
            // The target angle is the bearing relative to the current heading. Bearing 30 and
            // heading 350 give (30-350+360)%360 = 40. toNavRotation is the clockwise gap from the
            // arrow to the target. absRotation is the shortest gap, between 0 and 180. For an
            // arrow at 350 and a target of 40, both equal 50.
            float toRotation = ((_lastTargetBearing - (float)_compass.Heading + 360) % 360);
            float toNavRotation = (toRotation - _lastNavRotation + 360) % 360;
            float absRotation = (180 - Math.Abs(Math.Abs(toRotation - _lastNavRotation) % 360 - 180));

            // A dead band of 0.5 degrees either way keeps small heading jitter from restarting the
            // animation on every tick.
            if (toRotation >= (_lastNavRotation - 0.5F) && toRotation <= (_lastNavRotation + 0.5F))
            {
                return;
            }

            // Turns clockwise when the clockwise gap is under 180 degrees, otherwise
            // counterclockwise, so the arrow takes the short way. From 350 to 40 it animates 350
            // to 400.
            if (toNavRotation < 180)
            {
                RotateAnimation anim = new RotateAnimation(_lastNavRotation, ((_lastNavRotation + absRotation)), Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f);
                anim.Interpolator = new LinearInterpolator();
                anim.FillAfter = true;
                // FillAfter keeps the arrow at the end angle after the animation. 95 ms lets each
                // turn finish before the next 100 ms tick.
                anim.Duration = 95;
                _imgNavPointer.StartAnimation(anim);
            }
            else
            {
                RotateAnimation anim = new RotateAnimation(_lastNavRotation, ((_lastNavRotation - absRotation)), Dimension.RelativeToSelf, 0.5f, Dimension.RelativeToSelf, 0.5f);
                anim.Interpolator = new LinearInterpolator();
                anim.FillAfter = true;
                anim.Duration = 95;
                _imgNavPointer.StartAnimation(anim);
            }
            // Stores the target angle in the range 0 to 360 (40), not the animated end (400). Both
            // are the same direction, so the next animation starts in the right place.
            _lastNavRotation = (toRotation);
        }

        /// <summary>
        /// Disposing stops further callbacks. The fields keep the disposed timers until the Start
        /// methods replace them.
        /// </summary>
        private void StopTimer()
        {
            _timerCompass?.Dispose();
            _timerLocation?.Dispose();
            _timerAsset?.Dispose();
        }

        private void StartTimerLocation()
        {
            // Timer callbacks run on a pool thread, so view access goes through RunOnUiThread.
            _timerLocation = new Timer(
                (state) =>
                {
                    RunOnUiThread(() =>
                    {
                        GetDeviceLocationAsync();
                    });
                },
                null, 0, LocationTimerRefreshMilliseconds);
        }

        private void StartTimerCompass()
        {
            _timerCompass = new Timer(
                (state) =>
                {
                    RunOnUiThread(() => UpdateCompass());
                },
                null, 0, CompassTimerRefreshMilliseconds);
        }


        private void StartTimerAsset()
        {
            _timerAsset = new Timer(
                (state) =>
                {
                    RunOnUiThread(() =>
                    {
                        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                        {
                            // Skips the reload when no internet access is reported. Results come
                            // back through the two callbacks below.
                            SharedUi.LoadDetailedAsset(this, true, _asset.Id, true, LoadDetailedAsset_onError, LoadDetailedAsset_onLoaded, null, false);
                        }
                    });
                },
                null, 0, TimerAssetRefreshMilliseconds);
        }

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void LoadDetailedAsset_onLoaded(AssetDetailed asset)
        {
            // Replacing the asset means the next location tick measures to the new coordinates,
            // and back navigation returns the new data.
            _asset = asset;
            // Sends rendering to the UI thread, because the list view can only change there.
            RunOnUiThread(RenderInputList);
        }

        /// <summary>
        /// Flips between expanded and collapsed, swaps the menu icon, and animates the list height
        /// over 200 ms. The bottom menu item and taps on the asset name both call it. A null
        /// menuItem only skips the icon swap.
        /// </summary>
        public void ToggleAssetDetails(IMenuItem menuItem)
        {
            ValueAnimator va;

            if (_bottomMenuExpanded)
            {
                menuItem?.SetIcon(ContextCompat.GetDrawable(ApplicationContext, Resource.Mipmap.ic_expand));
                _bottomMenuExpanded = false;

                // Collapsing starts from a height recalculated from the current input count, which
                // may differ from the height the list expanded to.
                va = ValueAnimator.OfInt(InputListExpandedHeight(), 0);
            }
            else
            {
                menuItem?.SetIcon(ContextCompat.GetDrawable(ApplicationContext, Resource.Mipmap.ic_close));
                _bottomMenuExpanded = true;

                va = ValueAnimator.OfInt(0, InputListExpandedHeight());
            }

            va.Update += (send, e) =>
            {
                _lstAssetInputs.LayoutParameters.Height = (int)e.Animation.AnimatedValue;
                _lstAssetInputs.RequestLayout();
            };

            va.SetDuration(200);
            va.Start();
        }

        private int InputListExpandedHeight()
        {
            // Gives 35 dp per input, capped at half the screen height minus 172 px. On a screen
            // 1920 px tall with density 3, four inputs give 420, and ten inputs give 1050, which
            // is capped at 788.
            int maxHeightPix = (Resources.DisplayMetrics.HeightPixels / 2) - 172;
            int expandedHeightPix = Convert.ToInt32((_asset.NavigationInputs.Count * 35) * Resources.DisplayMetrics.Density);

            if (maxHeightPix <= expandedHeightPix)
                return maxHeightPix;

            return expandedHeightPix;
        }

        private void RenderInputList()
        {
            // Creates the adapter once, then every load refreshes it with the latest inputs.
            if (_lstAssetInputs.Adapter == null)
            {
                _lstAssetInputs.Adapter = new AssetInputsListAdapter(this, _asset.NavigationInputs);
            }

            ((AssetInputsListAdapter)_lstAssetInputs.Adapter).Refresh(_asset.NavigationInputs);
        }

        private void bottomToolbar_OnMenuItemClick(object sender, Toolbar.MenuItemClickEventArgs menuItemClickEventArgs)
        {
            ToggleAssetDetails(menuItemClickEventArgs.Item);
        }

        /// <summary>
        /// Click handler for _txtAssetName, registered in SetupUi. It toggles the list through the
        /// bottom menu's first item so the icon stays in step.
        /// </summary>
        public void OnClick(View v)
        {
            ToggleAssetDetails(_tlbBottomToolbar.Menu.GetItem(0));
        }
    }
}
