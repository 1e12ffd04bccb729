/*
 * Backs a sectioned, filterable list of assets: it keeps the full source list and a filtered copy
 * that every count, item lookup and section query reads. Filter rebuilds the filtered copy and a
 * first-letter section index, then tells the list to redraw. GetView reuses row views through a
 * tagged ViewHolder and fills in name, status, icons and an optional driver line based on
 * organisation and user permissions. Providers are resolved lazily from the Unity container on
 * first use.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Java.Lang;
using StickyListHeaders;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetsListAdapter : BaseAdapter<Asset>, ISectionIndexer
    {
        /// <summary>
        /// Activity used to inflate rows, look up drawables by name and sign the user out when the
        /// list fails to load.
        /// </summary>
        private readonly BaseActivity _context;
        /// <summary>
        /// Receives the row context-menu clicks.
        /// </summary>
        private readonly BaseAssetsFragment _fragmentContext;

        /// <summary>
        /// Unfiltered source; _filteredList is derived from it by Filter and is never null once the
        /// constructor has called Filter.
        /// </summary>
        private List<Asset> _list;
        private List<Asset> _filteredList;

        /// <summary>
        /// Resolved from the container on first access and then cached in the backing field.
        /// </summary>
        protected IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
        private IUserProvider _userProvider;

        protected IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());
        private IOrganisationProvider _organisationProvider;

        protected IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
        private IPlatformUi _platformUi;

        private string[] _assetSections;
        private Java.Lang.Object[] _sectionsObjects;
        /// <summary>
        /// Maps each upper-cased first letter to the first position in the list where it occurs;
        /// _assetSections holds its keys and _sectionsObjects the same letters as Java objects.
        /// </summary>
        private Dictionary<string, int> _alphaIndex;

        public AssetsListAdapter(BaseActivity context, BaseAssetsFragment fragmentContext, List<Asset> list)
        {
            _context = context;
            _fragmentContext = fragmentContext;

            _list = list;
            // Runs before the null check, so a null list still leaves an empty filtered list and
            // Count returns 0.
            Filter(string.Empty);
            if (_list == null)
            {
                PlatformUi.ShowInformation(fragmentContext, "Unable to load assets. Please log in again to reload the page.", "Error", () => _context.LogExceptionAndSignOut(new UnableToLoadAssetException()));
                return;
            }

            // With the empty filter just applied, the filtered list holds all of _list, so this
            // produces the same index that Filter already built.
            _alphaIndex = new Dictionary<string, int>();
            for (int i = 0; i < _list.Count(); i++)
            {
                // Only the first index per letter is kept; for names "apple", "Bus", "avalon" the
                // index is A→0, B→1.
                string element = _list[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(element))
                    _alphaIndex.Add(element, i);
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = new Java.Lang.Object[_assetSections.Length];
            // Each string is converted to a Java object because the section indexer hands Java
            // objects to the platform.
            _sectionsObjects = System.Array.ConvertAll(_assetSections, section => (Java.Lang.Object)section);
        }

        public override int Count
        {
            get { return _filteredList.Count; }
        }

        public override long GetItemId(int position)
        {
            // The id is the position, so ids shift whenever the filter changes.
            return position;
        }

        public override Asset this[int index]
        {
            get { return _filteredList[index]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;
            var view = convertView;
            if (view != null)
            {
                holder = view.Tag as ViewHolder;
            }

            // A new view is inflated when there is no recycled view or it carries no holder.
            if (holder == null)
            {
                holder = new ViewHolder();

                view = (_context).LayoutInflater.Inflate(Resource.Layout.list_item_asset, parent, false);

                holder.Name = view.FindViewById<TextView>(Resource.Id.asset_name);
                holder.DriverName = view.FindViewById<TextView>(Resource.Id.driver_name);
                holder.StatusHumanized = view.FindViewById<TextView>(Resource.Id.asset_status);
                holder.StatusIcon = view.FindViewById<ImageView>(Resource.Id.asset_status_icon);
                holder.ConnectionIcon = view.FindViewById<ImageView>(Resource.Id.connection_state_image);
                holder.MoreIcon = view.FindViewById<ImageView>(Resource.Id.asset_context_menu);

                holder.Position = position;

                // The handler is attached once per inflated view and reads holder.Position when
                // clicked, so it follows whichever row the view is currently bound to.
                holder.MoreIcon.Click += (s, e) =>
                {
                    _fragmentContext.AssetMenuClick(s, holder.Position, view, GravityFlags.Bottom | GravityFlags.Right);
                };

                view.Tag = holder;
            }

            var asset = this[position];

            holder.Name.Text = asset.Name;
            holder.StatusHumanized.Text = asset.StatusHumanized;
            // The drawable is looked up by the name "classic_" plus the asset's icon name in the
            // app package.
            holder.StatusIcon.SetImageResource(_context.Resources.GetIdentifier("drawable/classic_" + asset.IconName, null, _context.PackageName));
            // The icon shows only when InTrip is true and the device has not connected recently.
            holder.ConnectionIcon.Visibility = asset.InTrip == true && !Device.ConnectedRecently(asset.LastConnectedUtc, asset.DeviceTypeId) ? ViewStates.Visible : ViewStates.Invisible;

            // Only show driver if organisation has driverId functionality
            if (OrganisationProvider.HasDriverIdFunctionality() && UserProvider.CanAccessDrivers())
            {
                if (asset.AllocatedDriverId.HasValue)
                {
                    // The driver is found by id in the current organisation's driver list; a
                    // missing driver or a blank name hides the line.
                    var driver = OrganisationProvider.GetCurrentOrganisationInfo().Drivers.FirstOrDefault(d => d.DriverId == asset.AllocatedDriverId);
                    if (driver != null && !string.IsNullOrWhiteSpace(driver.Name))
                    {
                        holder.DriverName.Visibility = ViewStates.Visible;
                        holder.DriverName.Text = $"Driven by {driver.Name}";
                    }
                    else
                    {
                        holder.DriverName.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    holder.DriverName.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                holder.DriverName.Visibility = ViewStates.Gone;
            }

            // The menu icon is hidden when the user can access neither trips nor expenses.
            if (!UserProvider.CanAccessAssetTrips() && !UserProvider.CanAccessAssetExpenses())
            {
                holder.MoreIcon.Visibility = ViewStates.Gone;
            }

            // Updated on every bind because recycled views keep the holder from an earlier
            // position.
            holder.Position = position;

            return view;
        }

        public void Refresh(List<Asset> list, string filter)
        {
            // Replaces the source list and reapplies the given filter.
            _list = list;
            Filter(filter);
        }

        public Asset ElementAt(int position)
        {
            return _filteredList[position];
        }

        public void Filter(string filter)
        {
            // Matching is a case-insensitive substring test done by lower-casing both sides; an
            // empty filter keeps every asset.
            _filteredList = (_list ?? new List<Asset>()).Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList();
            BuildSectionIndex();
            NotifyDataSetChanged();
        }

        private void BuildSectionIndex()
        {
            _alphaIndex = new Dictionary<string, int>();
            for (int i = 0; i < _filteredList.Count; i++)
            {
                string element = _filteredList[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(element))
                    _alphaIndex.Add(element, i);
            }

            _assetSections = _alphaIndex.Keys.ToArray();
            _sectionsObjects = System.Array.ConvertAll(_assetSections, section => (Java.Lang.Object)section);
        }

        public int GetPositionForSection(int section)
        {
            // The section must be a valid index into _assetSections.
            return _alphaIndex[_assetSections[section]];
        }

        /// <summary>
        /// Returns the last section whose start is at or before the position. With A→0, B→3, C→7
        /// and position 5, sections 0 and 1 pass and section 2 stops the scan, so the result is 1.
        /// When there are no sections it returns 0.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            int prevSection = 0;
            for (int i = 0; i < _assetSections.Length; i++)
            {
                if (GetPositionForSection(i) > position)
                {
                    break;
                }
                prevSection = i;
            }
            return prevSection;
        }

        public Java.Lang.Object[] GetSections()
        {
            return _sectionsObjects;
        }

        /// <summary>
        /// Class contains the available items when assets are listed.
        /// </summary>
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView DriverName { get; set; }
            public TextView StatusHumanized { get; set; }
            public ImageView StatusIcon { get; set; }
            public ImageView ConnectionIcon { get; set; }
            public ImageView MoreIcon { get; set; }
            public int Position { get; set; }
        }
    }
}
