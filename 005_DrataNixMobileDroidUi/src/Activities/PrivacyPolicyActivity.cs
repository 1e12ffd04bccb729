using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Webkit;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PrivacyPolicyActivity : BaseActivity
    {
        private const string PrivacyPolicyUrl = "https://support.vendor.example/support/solutions/articles/privacy-policy";

        private WebView _webview;

        private WebView Webview => _webview ?? (_webview = FindViewById<WebView>(Resource.Id.webview));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityPrivacyPolicy);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            Webview.SetWebViewClient(new WebViewClient());
            Webview.LoadUrl(Intent.GetStringExtra("url") ?? PrivacyPolicyUrl);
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
    }
}
