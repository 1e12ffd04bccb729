/*
 * Main screen after sign-in: a tab bar whose tabs depend on the user's permissions, each tab
 * swapping a freshly built fragment into the content area. Tab positions and fragment factories
 * are kept in step by appending both together, so a selected tab's position indexes its factory.
 * The options menu switches organisation or signs out, and a boolean navigation parameter can open
 * the Checklists tab directly.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Tabs;
using Newtonsoft.Json;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Fragment = AndroidX.Fragment.App.Fragment;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LandingPageActivity : BaseActivity
    {
        private TextView _txtToolbarTitle;
        private TextView _txtToolbarCount;
        private TabLayout _tabLandingNavigation;
        /// <summary>
        /// Fragment factories in tab order; the index of each entry equals its tab's position in
        /// TabLandingNavigation.
        /// </summary>
        private readonly List<Func<Fragment>> _tabFragments = new List<Func<Fragment>>();

        /// <summary>
        /// Each view is looked up on first use and cached in its backing field; this needs
        /// SetContentView to have run first.
        /// </summary>
        private TextView TxtToolbarTitle => _txtToolbarTitle ?? (_txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle));
        private TextView TxtToolbarCount => _txtToolbarCount ?? (_txtToolbarCount = FindViewById<TextView>(Resource.Id.txtToolbarCount));
        private TabLayout TabLandingNavigation => _tabLandingNavigation ?? (_tabLandingNavigation = FindViewById<TabLayout>(Resource.Id.tabLandingNavigation));

        public string ToolbarTitle
        {
            get => TxtToolbarTitle.Text;
            set => TxtToolbarTitle.Text = value;
        }

        /// <summary>
        /// Null hides the count view entirely; a number shows it, so 3 displays "3".
        /// </summary>
        public int? ToolbarCount
        {
            set
            {
                TxtToolbarCount.Text = value?.ToString() ?? string.Empty;
                TxtToolbarCount.Visibility = value.HasValue ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityLandingPage);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            // A new fragment is built on every selection, so returning to a tab starts it afresh.
            // The handler is attached before any tab is added, so the selection TabLayout makes
            // for the first added tab already shows a fragment.
            TabLandingNavigation.TabSelected += (sender, args) => ShowFragment(_tabFragments[args.Tab.Position]());

            // -1 means the Checklists tab was not added.
            var checklistsTab = -1;
            if (UserProvider.CanAccessAssets())
                AddTab("Assets", () => new AssetsLandingFragment(this));
            if (UserProvider.CanAccessDriverTrips())
                AddTab("My Trips", () => new MyTripsFragment(this));
            if (UserProvider.CanCompleteChecklists())
                checklistsTab = AddTab("Checklists", () => new ChecklistsFragment(this));
            if (UserProvider.CanAccessTaggedAssets())
                AddTab("Tagged Assets", () => new TaggedAssetsFragment(this));
            // Settings is always added, so every user has at least one tab.
            AddTab("Settings", () => new SettingsFragment(this));

            // The checklist screens come back here with a parameter of true: they return to the checklists.
            var parameter = Intent.GetStringExtra("SerializedParameter");
            // "> 0" skips index 0, because when Checklists is the first tab it is already
            // selected. A parameter that isn't JSON true or false would make the deserialisation
            // throw.
            if (checklistsTab > 0 && parameter != null && JsonConvert.DeserializeObject<bool>(parameter))
                TabLandingNavigation.GetTabAt(checklistsTab).Select();

            SharedUi.GenerateWhatsNewPopUp(this);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_landing_page, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_changeOrganisation)
            {
                // Clears the chosen organisation, then replaces this screen with the organisation
                // list; a failure logs and signs out.
                SharedUi.ClearOrganisation(this, LogExceptionAndSignOut, () => { PlatformUi.HideLoader(); NavigateTo(typeof(OrganisationsActivity), isFinishCurrent: true); });
                return true;
            }

            if (item.ItemId == Resource.Id.action_signOut)
            {
                SignOut();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Appends the factory and the tab together and returns the new tab's position. For
        /// example, with Assets and My Trips already added, Checklists returns 2.
        /// </summary>
        private int AddTab(string title, Func<Fragment> createFragment)
        {
            _tabFragments.Add(createFragment);
            TabLandingNavigation.AddTab(TabLandingNavigation.NewTab().SetText(title));
            return _tabFragments.Count - 1;
        }

        private void ShowFragment(Fragment fragment)
        {
            // Replace removes whichever fragment the previous tab showed in childContentLayout.
            SupportFragmentManager.BeginTransaction()
                .Replace(Resource.Id.childContentLayout, fragment)
                .Commit();
        }
    }
}
