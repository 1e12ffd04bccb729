/*
 * Launcher screen that decides where the app opens. It initialises Xamarin.Essentials, then passes
 * the network state, device model and four outcome callbacks to the shared start-up logic. The
 * callback that logic calls opens login, organisation choice or the landing page, each time
 * finishing this screen and hiding the loader; an error logs it and signs out.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// NoHistory keeps this routing screen off the back stack, so Back never returns to it.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class BootstrapActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Platform.Init has to run before Connectivity is read in the call below.
            Platform.Init(this, bundle);

            SharedUi.StartApplication(this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                Build.Model,
                StartApplication_onError,
                StartApplication_onAnonymous,
                StartApplication_onOrganisationRequired,
                StartApplication_onAssetRequired);
        }

        private void StartApplication_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        private void StartApplication_onAnonymous()
        {
            PlatformUi.HideLoader();
            // Login is told the launch reason, AppLaunch, through the navigation parameter.
            NavigateTo(typeof(LoginActivity), nameof(BackgroundState.AppLaunch), isFinishCurrent: true);
        }

        private void StartApplication_onOrganisationRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(OrganisationsActivity), isFinishCurrent: true);
        }

        private void StartApplication_onAssetRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(LandingPageActivity), isFinishCurrent: true);
        }
    }
}
