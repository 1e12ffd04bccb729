/*
 * Lists the user's organisations sorted by name, filters them as the search text changes, and
 * switches to the one the user taps. SharedUi.LoadOrganisations fills the list through
 * LoadOrganisations_OnSuccess. That callback also wires the tap handler and, when a push
 * notification is pending, opens the organisation it names without user input. A switch starts
 * both SharedUi.LoadCurrentOrganisationInfo and SharedUi.SelectOrganisation;
 * SelectOrganisation_onAssetRequired then hides the loader, opens the landing page and finishes
 * this activity. Errors go to HandleUnauthorizedException, with list-loading and selection errors
 * replaced by a fresh UserNotAuthenticatedException.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Widget;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using NotificationManager = DrataNix.Mobile.Common.Utilities.NotificationManager;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class OrganisationsActivity : BaseActivity
    {
        /// <summary>
        /// Each view is looked up on first access and cached.
        /// </summary>
        private ListView _lstOrganisations;
        private EditText _txtSearch;

        // ReSharper disable once MemberCanBePrivate.Global
        public ListView LstOrganisations => _lstOrganisations ?? (_lstOrganisations = FindViewById<ListView>(Resource.Id.lstOrganisations));

        // ReSharper disable once MemberCanBePrivate.Global
        public EditText TxtSearch => _txtSearch ?? (_txtSearch = FindViewById<EditText>(Resource.Id.txtSearch));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_organisations);
            SetupUi();
        }

        private void SetupUi()
        {
            AndroidX.AppCompat.Widget.Toolbar toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            // Hooked before the list loads. Typing before an adapter is set makes the adapter cast
            // yield null and Filter throw, and the handler passes that exception to
            // HandleUnauthorizedException.
            TxtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            SharedUi.LoadOrganisations(
                this,
                true,
                LoadOrganisations_OnError,
                LoadOrganisations_OnSuccess);
        }

        private void LoadOrganisations_OnSuccess(List<Organisation> organisations)
        {
            // Sorted by Name before display; tapped positions are resolved through this adapter.
            LstOrganisations.Adapter = new OrganisationsListAdapter(
                this,
                organisations
                    .OrderBy(x => x.Name)
                    .ToList());

            // The tap handler is attached only after organisations have loaded, so taps always
            // find an adapter.
            LstOrganisations.ItemClick += lstOrganisations_ItemClick;

            var pushNotification = NotificationManager.GetAnyPendingNotification();
            // A pending push notification triggers an automatic switch with the loader shown;
            // LoadTargetOrganisation reads the notification again itself.
            if (pushNotification != null)
            {
                PlatformUi.ShowLoader(this, "Loading Organisation Data");
                LoadTargetOrganisation(organisations);
            }
        }

        private void LoadTargetOrganisation(IEnumerable<Organisation> organisations)
        {
            var pushNotification = NotificationManager.GetAnyPendingNotification();
            if (pushNotification == null) return;
            // The notification's OrganisationId must match a loaded organisation. If none matches,
            // the user is told, and pending notifications of that notification's type are cleared.
            if (organisations.Any(org => org.Id == pushNotification.Value.Value.OrganisationId))
            {
                // Load the organisation info
                SharedUi.LoadCurrentOrganisationInfo(this,
                    Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                    pushNotification.Value.Value.OrganisationId.GetValueOrDefault(),
                    LoadCurrentOrganisationInfo_onError,
                    onSuccess: null,
                    onCancelled: null);

                // Load the relevant organisation
                SharedUi.SelectOrganisation(
                    this,
                    Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                    organisations.First(org => org.Id == pushNotification.Value.Value.OrganisationId),
                    SelectOrganisation_onError,
                    SelectOrganisation_onAssetRequired);
            }
            else
            {
                PlatformUi.ShowInformation(this, "Please select another organisation", "Unable to find target organisation");
                NotificationManager.ClearPendingNotificationByType((PushNotificationTypes) pushNotification.Value.Value.TypeId);
            }
        }

        /// <summary>
        /// The given exception is not passed on; a fresh UserNotAuthenticatedException is handed
        /// over instead, as SelectOrganisation_onError also does.
        /// </summary>
        private void LoadOrganisations_OnError(System.Exception exception)
        {
            HandleUnauthorizedException(new UserNotAuthenticatedException());
        }


        #region Click Events

        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            try
            {
                string txtToSearch = TxtSearch.Text;
                var adapter = ((OrganisationsListAdapter) LstOrganisations.Adapter);
                adapter.Filter(txtToSearch);
            }
            catch (System.Exception ex)
            {
                HandleUnauthorizedException(ex);
            }
        }

        private void lstOrganisations_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The current organisation is cleared before the new one is loaded.
            OrganisationProvider.ClearCurrentOrganisation();

            Analytics.TrackEvent("Switching Organisation");

            // The tapped position is resolved with the adapter's ElementAt.
            Organisation selectedOrganisation = ((OrganisationsListAdapter) LstOrganisations.Adapter).ElementAt(e.Position);
            PlatformUi.ShowLoader(this, "Loading Organisation Data");
            // Info loading and selection are started one after the other, with no success callback
            // for the first. The loader stays up until SelectOrganisation_onAssetRequired hides
            // it.
            SharedUi.LoadCurrentOrganisationInfo(this,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                selectedOrganisation.Id, 
                LoadCurrentOrganisationInfo_onError,
                onSuccess: null,
                onCancelled: null);

            SharedUi.SelectOrganisation(this,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                selectedOrganisation, 
                SelectOrganisation_onError, SelectOrganisation_onAssetRequired);
        }

        private void SelectOrganisation_onError(System.Exception ex)
        {
            HandleUnauthorizedException(new UserNotAuthenticatedException());
        }

        private void SelectOrganisation_onAssetRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(LandingPageActivity), null, Resource.Animation.push_left_in, Resource.Animation.push_left_out, false);
            Finish();
        }

        /// <summary>
        /// Unlike the other error handlers here, this one passes the original exception on.
        /// </summary>
        private void LoadCurrentOrganisationInfo_onError(System.Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        #endregion
    }
}
