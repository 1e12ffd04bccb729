/*
 * Shows the privacy-policy support article in the shared web view screen; unlike the
 * password-reset screen, Back keeps its default behaviour.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PrivacyPolicyActivity : WebViewActivity
    {
        private const string PrivacyPolicyUrl = "https://support.vendor.example/support/solutions/articles/privacy-policy";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Placed on the Intent before base.OnCreate runs its setup.
            Intent.PutExtra("url", PrivacyPolicyUrl);
            Intent.PutExtra("title", "Privacy Policy");
            base.OnCreate(savedInstanceState);
        }
    }
}
