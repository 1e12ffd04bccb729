/*
 * Shows an asset's current odometer and run-hour estimates, lists its reading history, and lets
 * the user capture a new reading or delete an existing one. OnCreate loads the user and the asset
 * before building the UI, because the title and the estimates are read from that asset; the
 * history then arrives through a callback. Capturing or deleting a reading goes through the shared
 * UI layer, which reloads the detailed asset, refreshes the estimates, clears the form and reloads
 * the history. A layout listener watches the soft keyboard so the history app bar is hidden while
 * typing and animated back in when the keyboard closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Animation;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.AppBar;
using Google.Android.Material.Button;
using Google.Android.Material.Internal;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Xamarin.Essentials;
using Unity;
using Button = Android.Widget.Button;
using User = DrataNix.Mobile.Core.Model.User;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using DrataNix.Mobile.Common.Utilities;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetReadingsActivity : BaseActivity, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
    {
        #region Vars

        // Providers
        private IAssetReadingProvider _assetReadingProvider;
        /// <summary>
        /// Source of the authenticated user, whose settings drive unit choice and number formatting
        /// in the list and the form.
        /// </summary>
        private IUserProvider _userProvider;

        // UI
        private IPlatformUi _platformUi;
        private ISharedUi _sharedUi;

        // Local Vars
        private AssetDetailed _asset;
        /// <summary>
        /// Captured once in OnCreate; its Id goes into every new reading, and its NumberFormatInfo
        /// and UseImperialDistance shape displayed values.
        /// </summary>
        private User _user;

        // UI Elements
        private TextView _txtTitle;
        private TextView _txtOdoEstimate;
        private TextView _txtHourEstimate;
        private ListView _lstAssetReadings;
        private LinearLayout _lytMainContent;
        private AppBarLayout _abrReadingHistory;
        private RelativeLayout _rootLayout;
        private RelativeLayout _centeredLayout;

        // Navbar
        private Toolbar _toolbar;

        // Form Elements
        private EditText _edtDate;
        private EditText _edtOdo;
        private EditText _edtHours;
        private MaterialButton _btnCapture;

        // Toolbar Elements
        private ImageButton _btnToolbarRightItem;

        // Local vars
        private DateTime _datePicked;
        /// <summary>
        /// Guards against opening several date dialogs, since Touch fires for each touch event on
        /// the field; reset on cancel, dismiss or date set.
        /// </summary>
        private bool _isDatePickerVisible = false;
        /// <summary>
        /// Cached pixel limit for the expanded history list; 0 means not yet computed, so
        /// InputListExpandedHeight computes it on its first call.
        /// </summary>
        private int _maxListExpansionHeight = 0;
        /// <summary>
        /// Pixel height above which the hidden part of the window is treated as the soft keyboard.
        /// </summary>
        private int _keyboardHiddenThreshold = 200;
        /// <summary>
        /// Keyboard height at the last threshold crossing, not at every layout pass, so only
        /// open/close transitions are acted on.
        /// </summary>
        private int _prevKeyboardHeight = 0;

        #endregion

        #region Activity Lifecycle

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // The layout must be set before SetupUi, because every FindViewById there depends on
            // it.
            SetContentView(Resource.Layout.AssetReadingsLayout);

            _assetReadingProvider = Infrastructure.Unity.Container.Resolve<IAssetReadingProvider>();
            _userProvider = UserProvider;
            _platformUi = PlatformUi;
            _sharedUi = SharedUi;

            _user = _userProvider.GetAuthenticatedUser();
            // Must come before SetupUi and UpdateOdoRunEstimates, which read _asset.Name and
            // _asset.Inputs.
            _asset = _assetReadingProvider.GetAssetForAssetReadings();

            SetupUi();
            UpdateOdoRunEstimates();

            // Passes the current connectivity as the online flag; the error and loaded callbacks
            // hide the loader and show or hide the history.
            _sharedUi.LoadAssetReadings(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, UpdateHistoryList_onError, UpdateHistoryList_onLoaded);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Set download icon if we're offline
            var networkAccess = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // Runs on every resume rather than once, so the toolbar icon follows any connectivity
            // change while the activity was in the background.
            SharedUi.ConfigureDispatchStatusIcon(this, networkAccess, _btnToolbarRightItem);
        }

        #endregion

        #region Events

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The Home id is the toolbar's up arrow enabled in SetupUi; it is routed to the same
            // back navigation as the device button.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Triggers OnBackPressed, which is Device/Toolbar navigation
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            // Date dialog is done, so the Touch guard is released.
            _isDatePickerVisible = false;
            // month is zero indexed
            _datePicked = new DateTime(year, month + 1, dayOfMonth);

            // The follow-up time dialog starts at the current hour and minute, in 24-hour mode.
            DateTime now = DateTime.Now;

            // Show TimePicker
            var timePickerDialog = new TimePickerDialog(this, this, now.Hour, now.Minute, true);
            timePickerDialog.Show();
            
        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            DateTime now = DateTime.Now;
            // Only the time of day matters here; today's date is used just to build a DateTime
            // that can be formatted.
            DateTime pickedTime = new DateTime(now.Year, now.Month, now.Day, hourOfDay, minute, 0);
           // Writes "dd/MM/yyyy - HH:mm" style text, which btnCapture_Click later splits on '-' to
           // rebuild the timestamp.
           _edtDate.Text = _datePicked.ToString("d", new CultureInfo("en-GB")) + " - " + pickedTime.ToString("t", new CultureInfo("en-GB"));
        }

        #endregion

        #region UI Setup

        private void SetupUi()
        {
            // Labels
            _txtTitle = FindViewById<TextView>(Resource.Id.txtTitle);
            _txtOdoEstimate = FindViewById<TextView>(Resource.Id.txtOdoEstimate);
            _txtHourEstimate = FindViewById<TextView>(Resource.Id.txtHourEstimate);

            _lstAssetReadings = FindViewById<ListView>(Resource.Id.lstAssetReadings);

            _lytMainContent = FindViewById<LinearLayout>(Resource.Id.lytMainContent);
            _abrReadingHistory = FindViewById<AppBarLayout>(Resource.Id.abrReadingHistory);
            _rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout);

            // Navbar
            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

            // Form Elements
            _edtDate = FindViewById<EditText>(Resource.Id.edtDate);
            _edtOdo = FindViewById<EditText>(Resource.Id.edtOdo);
            _edtHours = FindViewById<EditText>(Resource.Id.edtHours);
            _btnCapture = FindViewById<MaterialButton>(Resource.Id.btnCapture);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.toolbar_right_item);
            _centeredLayout = FindViewById<RelativeLayout>(Resource.Id.centeredLayout);

            // Set Form Elements
            SetSupportActionBar(_toolbar);
            // The title is shown in _txtTitle instead of the action bar.
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(
                StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_back_arrow_32dp, Resource.Color.colorPrimary)
            );
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Set Text
            _txtTitle.Text = "Asset Readings - " + _asset.Name;
            // Default timestamp is now, in the same en-GB "date - time" form that btnCapture_Click
            // parses.
            _edtDate.Text = DateTime.Now.ToString("d", new CultureInfo("en-GB")) + " - " + DateTime.Now.ToString("t", new CultureInfo("en-GB"));

            // Set Event Handlers
            _edtDate.Touch += edtDate_Touch;
            _btnCapture.Click += btnCapture_Click;
            _lstAssetReadings.ItemClick += lstAssetReadings_ItemClick;
            // GlobalLayout fires on every layout pass, so the handler compares against
            // _prevKeyboardHeight and reacts only when the height crosses the threshold.
            _rootLayout.ViewTreeObserver.GlobalLayout += (sender, e) =>
            {
                // Attempt to get soft keyboard height
                var isKeyboardVisible = IsSoftKeyboardVisible(out int actualKeyboardHeight);

                // Detect whether soft keyboard state has changed
                bool isKeyboardClosing = _prevKeyboardHeight > _keyboardHiddenThreshold && actualKeyboardHeight < _keyboardHiddenThreshold;
                // Example with threshold 200: prev 0 and now 800 is an opening; prev 800 and now 0
                // is a closing; prev 0 and now 150 crosses nothing and returns early.
                if (!((_prevKeyboardHeight < _keyboardHiddenThreshold && actualKeyboardHeight > _keyboardHiddenThreshold)
                       || isKeyboardClosing))
                    return;

                _prevKeyboardHeight = actualKeyboardHeight;

                // Show details when keyboard is closing, hide them when it opens
                ToggleAssetDetails(isKeyboardClosing);
                // With the keyboard open the centred layout fills its parent; when it closes it
                // shrinks back to its content.
                _centeredLayout.LayoutParameters.Height = isKeyboardClosing ? ViewGroup.LayoutParams.WrapContent : ViewGroup.LayoutParams.MatchParent;
            };
        }

        /// <summary>
        /// Reads the estimates stored on the asset object instead of querying readings; called
        /// again after every reload of _asset.
        /// </summary>
        private void UpdateOdoRunEstimates()
        {
            // We can get the latest estimates directly from the local Asset
            var odometerEstimate = _asset.Inputs.FirstOrDefault(kvp => kvp.Key == "Odometer").Value;
            // FirstOrDefault on key/value pairs returns a default pair when the key is missing, so
            // Value is null and an en dash is shown.
            var durationEstimate = _asset.Inputs.FirstOrDefault(kvp => kvp.Key == "Run Hours").Value;

            _txtOdoEstimate.Text = odometerEstimate != null ? odometerEstimate : "–";
            _txtHourEstimate.Text = durationEstimate != null ? durationEstimate : "–";
        }

        /// <summary>
        /// Shows or hides the history app bar and, when showing, animates the list height from 0 up
        /// to InputListExpandedHeight.
        /// </summary>
        private void ToggleAssetDetails(bool showDetails)
        {
            // If our history list is empty, don't show the app bar
            if (_lstAssetReadings.Count == 0)
            {
                // The list's item count wins over the caller's request, so an empty history never
                // shows the app bar.
                showDetails = false;
            }

            // Always update AppBar visibility
            _abrReadingHistory.Visibility = showDetails ? ViewStates.Visible : ViewStates.Gone;

            // Animate listview expanding
            if (!showDetails)
            {
                return;
            }

            var va = ValueAnimator.OfInt(0, InputListExpandedHeight());
            va.Update += (send, e) =>
            {
                _lstAssetReadings.LayoutParameters.Height = (int)e.Animation.AnimatedValue;
                _lstAssetReadings.RequestLayout();
            };
            // Once the list has expanded, focus is taken off the numeric inputs.
            va.AnimationEnd += (send, e) =>
            {
                // Clean odo and hour inputs focus
                _edtOdo.ClearFocus();
                _edtHours.ClearFocus();
            };
            // Duration in milliseconds; each Update frame sets the list height and requests a
            // layout.
            va.SetDuration(200);
            va.Start();
        }

        /// <summary>
        /// Returns the list height as the smaller of 35 dp per row and the space left between the
        /// other views.
        /// </summary>
        private int InputListExpandedHeight()
        {
            if (_maxListExpansionHeight == 0)
            {
                int[] rootLocation = new int[2];
                _rootLayout.GetLocationOnScreen(rootLocation);
                // The root view's screen y offset is used as the status bar height.
                int statusBarHeight = rootLocation[1];
                // Computed once and cached; subtracted twice, as written, alongside the form,
                // toolbar and app bar heights.
                _maxListExpansionHeight = _rootLayout.Height - _lytMainContent.Height - _toolbar.Height - _abrReadingHistory.Height - 2 * statusBarHeight;
            }
            // Example: 4 rows at density 2.0 give 35 × 4 × 2 = 280 px; with a cached limit of 600
            // the result is 280, with a limit of 200 it is 200.
            int listExpandableHeight = Convert.ToInt32(35 * _lstAssetReadings.Count * Resources.DisplayMetrics.Density);
            return _maxListExpansionHeight > listExpandableHeight ? listExpandableHeight : _maxListExpansionHeight;
        }

        private void RenderReadingHistoryList(List<AssetReading> assetReadings)
        {
            // The adapter is created once and reused; Refresh runs in both cases so the first load
            // and later reloads follow the same path.
            if (_lstAssetReadings.Adapter == null)
                _lstAssetReadings.Adapter = new AssetReadingsListAdapter(this, assetReadings);

            (_lstAssetReadings.Adapter as AssetReadingsListAdapter).Refresh(assetReadings);
        }

        private bool IsSoftKeyboardVisible(out int actualKeyboardHeight)
        {
            Rect visibleThisFrame = new Rect();
            _rootLayout.GetWindowVisibleDisplayFrame(visibleThisFrame);
            // The root view's full height minus the bottom of the visible frame gives the pixels
            // covered at the bottom, taken as the keyboard height.
            actualKeyboardHeight = _rootLayout.RootView.Height - visibleThisFrame.Bottom;
            return actualKeyboardHeight > _keyboardHiddenThreshold;
        }

        private void UpdateHistoryList_onLoaded(List<AssetReading> assetReadings)
        {
            // Loader is hidden first; rendering is posted to the UI thread, and the details toggle
            // is called afterwards.
            _platformUi.HideLoader();

            // Load the new content
            RunOnUiThread(() => RenderReadingHistoryList(assetReadings));

            // Always show list when we've got data
            ToggleAssetDetails(true);
        }


        /// <summary>
        /// On a failed history load the error is logged, reported to the user, and the list and app
        /// bar are hidden.
        /// </summary>
        private void UpdateHistoryList_onError(Exception ex)
        {
            // Stop the loading overlay
            _platformUi.HideLoader();

            // Log
            _platformUi.LogExceptionAndContinue(this, ex);

            // Alert
            _platformUi.ShowInformation(this, "Could not load asset reading history", "Error", null);

            // Hide list
            ToggleAssetDetails(false);
        }

        private void lstAssetReadings_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Get ref to selected asset reading
            var selectedReading = (_lstAssetReadings.Adapter as AssetReadingsListAdapter).ElementAt(e.Position);

            // A null entry at the tapped position ends the handler with no dialog.
            if (selectedReading == null)
                return;

            // Set alert elements
            var message = selectedReading.TimeUtc.ToLocalTime().ToString("d", new CultureInfo("en-GB")) + " - " + selectedReading.TimeUtc.ToLocalTime().ToString("t", new CultureInfo("en-GB"));
            // Both null and zero seconds show an en dash; otherwise seconds are divided by
            // Time.SecondsInHour and shown with one decimal and " h".
            var duration = selectedReading.RunHourReadingSeconds != 0 && selectedReading.RunHourReadingSeconds != null ? ((double)selectedReading.RunHourReadingSeconds / Time.SecondsInHour).ToString("0.0", _user.NumberFormatInfo) + " h" : "–";
            // Meters are divided by 1000 to get km, then converted to miles for imperial users; a
            // null reading becomes 0. Example: 12500 m shows as "12.5 km".
            var odometer = _user.UseImperialDistance ? UnitConverters.KilometersToMiles((double)(selectedReading.OdometerReadingMeters ?? 0) / 1000) : (double)(selectedReading.OdometerReadingMeters ?? 0) / 1000;
            var odometerUom = _user.UseImperialDistance ? "mi" : "km";
            // Zero is treated as no reading and shown as an en dash.
            var odometerStr = odometer == 0 ? "–" : odometer.ToString("0.0", _user.NumberFormatInfo) + " " + odometerUom;

            // Show confirmation alert
            _platformUi.ShowConfirmation(this, message + "\n" + duration + " - " + odometerStr, "Delete Asset Reading?", 
                () => { _sharedUi.DeleteAssetReading(this, Connectivity.NetworkAccess == NetworkAccess.Internet, selectedReading, RowSelected_onDelete_onError, RowSelected_onDelete_onLoaded, null, true); }, 
                null, null, false, true, "Yes", "No", "Maybe");            
        }

        /// <summary>
        /// Deletion failures are logged and reported; the list and form are left as they were.
        /// </summary>
        private void RowSelected_onDelete_onError(Exception ex)
        {
            _platformUi.LogExceptionAndContinue(this, ex);
            _platformUi.ShowInformation(this, "Unable to delete asset reading.", "Error", null);
        }

        /// <summary>
        /// After a delete the asset is reloaded so its estimates match the remaining readings; if
        /// that reload fails the activity navigates back.
        /// </summary>
        private void RowSelected_onDelete_onLoaded(List<AssetReading> assetReadings)
        {
            // Refresh reading fields with newly updated estimates
            _sharedUi.LoadDetailedAsset(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, true,
                (ex) => { OnBackPressed(); },
                (asset) =>
                {
                    // Save new asset object
                    LoadDetailedAsset_onLoaded(asset, () =>
                    {
                        // The confirmation message is shown only after the reload chain in
                        // LoadDetailedAsset_onLoaded has finished.
                        _platformUi.ShowInformation(this, String.Empty, $"Asset Reading Deleted", null);
                    });
                },
                null, true);
        }

        private void edtDate_Touch(object sender, View.TouchEventArgs e)
        {
            if (_isDatePickerVisible)
                return;
            DateTime now = DateTime.Now;
            // DatePickerDialog months are zero-based, so 1 is subtracted from DateTime's month.
            DatePickerDialog dialog = new DatePickerDialog(this, this, now.Year, now.Month - 1, now.Day);
            dialog.CancelEvent += (a, c) => _isDatePickerVisible = false;
            dialog.DismissEvent += (a, c) => _isDatePickerVisible = false;
            // The flag is set before Show, so touch events arriving while the dialog opens are
            // ignored.
            _isDatePickerVisible = true;
            dialog.Show();
        }

        private void btnCapture_Click(object sender, EventArgs e)
        {
            try
            {                
                // Parse odometer. It's optional, so if present, ensure it's valid
                long? odometerMeters = null;
                // Odometer is optional; blank text leaves it null, while invalid text throws and
                // falls to the catch below.
                if(!String.IsNullOrWhiteSpace(_edtOdo.Text))
                {
                    // Spaces are removed, and NumberStyles.Number with en-GB accepts comma
                    // grouping, so "12,345" parses as 12345.
                    long odometer = long.Parse(_edtOdo.Text.Replace(" ", String.Empty), NumberStyles.Number, new CultureInfo("en-GB"));
                    // For imperial users the km value is truncated to a whole number before
                    // scaling; if the conversion gives 16.09, the stored value is 16000 m.
                    odometerMeters = _user.UseImperialDistance ? (long)UnitConverters.MilesToKilometers(odometer) * 1000 : odometer * 1000;
                }

                // Compose asset reading
                var assetReading = new AssetReading()
                {
                    AssetId = _asset.Id,
                    TimeUtc = (DateTime.Parse(_edtDate.Text.Split(new Char[] { '-' })[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal) 
                        + (DateTime.Parse(_edtDate.Text.Split(new Char[] { '-' })[1].Replace(".", String.Empty), new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).TimeOfDay)).ToUniversalTime(),
                    OdometerReadingMeters = odometerMeters,
                    RunHourReadingSeconds = _edtHours.Text != String.Empty ? Convert.ToInt32(double.Parse(_edtHours.Text) * Time.SecondsInHour) : (int?)null,
                    CreatedUserId = _user.Id
                };

                // Submit new asset reading to DrataNix
                _sharedUi.CaptureAssetReading(this, Connectivity.NetworkAccess == NetworkAccess.Internet, assetReading, (ex) => { _platformUi.LogExceptionAndContinue(this, ex); },
                    (assetReadings) =>
                    {
                        // Refresh reading fields with newly updated estimates
                        _sharedUi.LoadDetailedAsset(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, true,
                            (ex) => { OnBackPressed(); },
                            (asset) =>
                            {
                                // Save new asset object
                                LoadDetailedAsset_onLoaded(asset, () =>
                                {
                                    // Shown from onFinish, so it appears only after the history
                                    // has been reloaded.
                                    _platformUi.ShowInformation(this, String.Empty, $"Asset Reading Captured", null);
                                });
                            },
                            null, true);
                    }, null, true);
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown here, chiefly parse failures in the form fields,
                // before anything is submitted.
                _platformUi.LogExceptionAndContinue(this, ex);
                _platformUi.ShowInformation(this, "Could not capture new asset reading.", "Error", null);
            }
        }

        #endregion

        #region Data

        private void LoadDetailedAsset_onLoaded(AssetDetailed asset, Action onFinish)
        {
            // The fresh asset replaces the cached one, so later estimates and reloads use its
            // data.
            _asset = asset;
            
            // If success, update odo and run estimates
            UpdateOdoRunEstimates();

            // The form is cleared only after a successful reload, so failed submissions keep the
            // user's input.
            CleanForm();

            _sharedUi.LoadAssetReadings(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, UpdateHistoryList_onError,
                (List<AssetReading> assetReadings) =>
                {
                    // Load the updated history list
                    RunOnUiThread(() => RenderReadingHistoryList(assetReadings));

                    // Always show list when we've got data
                    ToggleAssetDetails(true);

                    // Runs after the render is posted and the details are shown, letting callers
                    // add their own confirmation message.
                    onFinish?.Invoke();
                },
                null, false, true);
        }

        #endregion

        #region Events

        /// <summary>
        /// Resets the form after a successful capture or delete: the timestamp returns to now and
        /// both numeric inputs are emptied.
        /// </summary>
        public void CleanForm()
        {
            // Uses the same en-GB "date - time" form as SetupUi, so the next capture can parse it.
            _edtDate.Text = DateTime.Now.ToString("d", new CultureInfo("en-GB")) + " - " + DateTime.Now.ToString("t", new CultureInfo("en-GB"));
            _edtOdo.Text = string.Empty;
            _edtHours.Text = string.Empty;
        }

        #endregion
    }
}
