/*
 * Shows the password-reset support article in the shared web view screen, and sends the Back key
 * to the login screen instead of the previous activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PasswordResetActivity : WebViewActivity
    {
        private const string PasswordResetUrl = "https://support.vendor.example/support/solutions/articles/password-reset";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Both extras go on the Intent before base.OnCreate runs, so they are in place when
            // the base setup starts.
            Intent.PutExtra("url", PasswordResetUrl);
            Intent.PutExtra("title", "Password Reset");
            base.OnCreate(savedInstanceState);
        }

        // The login screen finished itself to come here: going back opens it again.
        public override void OnBackPressed()
        {
            NavigateTo(typeof(LoginActivity), isFinishCurrent: true);
        }
    }
}
