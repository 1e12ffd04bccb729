/*
 * Shows a single web page whose address and heading come from the "url" and "title" intent extras.
 * The toolbar's up arrow returns to the previous screen. JavaScript and zoom are enabled. If
 * reading the extras or setting up the views throws, the exception is logged and an error dialog
 * closes the activity when dismissed.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Label = "Web View", ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class WebViewActivity : BaseActivity
    {
        private Toolbar _toolbar;
        private TextView _txtTitle;
        private WebView _webview;
        private string _url;
        private string _title;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_webview);

            try
            {
                // Both extras are read without checks, so a caller that omits them leaves these
                // fields null.
                _url = Intent.GetStringExtra("url");
                _title = Intent.GetStringExtra("title");
                _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
                _txtTitle = FindViewById<TextView>(Resource.Id.txtTitle);
                _webview = FindViewById<WebView>(Resource.Id.webview);
                SetupUi();
            }
            catch (Exception exception)
            {
                LogExceptionAndContinue(exception);
                PlatformUi.ShowInformation(this, "Unable to load page. Please try again.",
                    "Error", () =>
                    {
                        Finish();
                    });
            }
        }

        /// <summary>
        /// The toolbar up arrow reports the Home id and behaves exactly like the back button. Other
        /// items go to the base class.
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

        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            // The heading is shown in the layout's own TextView, so the action bar title is
            // hidden.
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_action_back);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtTitle.Text = _title;
            _webview.Settings.JavaScriptEnabled = true;
            _webview.Settings.BuiltInZoomControls = true;
            _webview.Settings.SetSupportZoom(true);

            // Scrollbars are drawn over the content outside its padding and stay visible instead
            // of fading.
            _webview.ScrollBarStyle = ScrollbarStyles.OutsideOverlay;
            _webview.ScrollbarFadingEnabled = false;

            // A plain WebViewClient keeps link navigation inside this WebView rather than handing
            // links to an external browser.
            _webview.SetWebViewClient(new WebViewClient());
            _webview.LoadUrl(_url);
        }
    }
}
