/*
 * Feeds a filterable list of assets to an Android list view and supplies the alphabetical section
 * index used for fast scrolling. The constructor and Refresh store the full list and run Filter,
 * which narrows it by a text match on name or device serial and then by any department or project
 * filter from the asset filter provider, rebuilds the section index and notifies the view. Count,
 * the indexer, ElementAt and GetView all read the filtered list, so positions always refer to
 * filtered rows. GetView fills a cached view holder with name, trip icon colour, connection,
 * battery, immobilise, driver and serial details. Providers are resolved lazily from the Unity
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using Java.Lang;
using Java.Util;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Ui;
using Unity;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using DrataNix.Mobile.Core.Utils;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetsListAdapter : BaseAdapter<Asset>, ISectionIndexer
    {
        private readonly BaseActivity _context;
        private readonly BaseAssetsFragment _fragmentContext;
        private List<Asset> _list;
        private List<Asset> _filteredList;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IPlatformUi _platformUi;
        private IAssetFilterProvider _assetFilterProvider;

        /// <summary>
        /// Each provider property resolves its service from the container on first use and caches
        /// it in the backing field, so later reads skip the container.
        /// </summary>
        protected IUserProvider UserProvider
        {
            get
            {
                return _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
            }
        }

        protected IOrganisationProvider OrganisationProvider
        {
            get
            {
                return _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());
            }
        }

        protected IPlatformUi PlatformUi
        {
            get
            {
                return _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
            }
        }

        protected IAssetFilterProvider AssetFilterProvider
        {
            get
            {
                return _assetFilterProvider ?? (_assetFilterProvider = Infrastructure.Unity.Container.Resolve<IAssetFilterProvider>());
            }
        }

        /// <summary>
        /// Section labels copied from the keys of _alphaIndex; a label's index in this array is its
        /// section number.
        /// </summary>
        string[] _assetSections;
        /// <summary>
        /// The same labels as Java objects, handed out by GetSections.
        /// </summary>
        Object[] _sectionsObjects;
        /// <summary>
        /// Maps each upper-cased first letter to the first filtered position whose name starts with
        /// it.
        /// </summary>
        private Dictionary<string, int> _alphaIndex;
        private readonly Color _inTripColor;
        private readonly Color _outOfTripColor;
        private readonly Color _connectionWarningColor;
        /// <summary>
        /// True only when a non-blank filter text matches the device serial of some asset in the
        /// full list; makes every row show its serial.
        /// </summary>
        private bool _shouldDisplayAssetSerials;

        public AssetsListAdapter(BaseActivity context, BaseAssetsFragment fragmentContext, List<Asset> list)
        {
            this._context = context;
            this._fragmentContext = fragmentContext;
            this._list = list;
            _inTripColor = new Color(ContextCompat.GetColor(context, Resource.Color.green));
            _outOfTripColor = new Color(ContextCompat.GetColor(context, Resource.Color.primary));
            _connectionWarningColor = new Color(ContextCompat.GetColor(context, Resource.Color.fleeting_connected));


            // Runs before the null check so _filteredList is set even when list is null, leaving
            // Count at zero instead of failing.
            Filter(string.Empty);

            // With no list the user is shown an error, and the callback passed with it logs an
            // exception and signs out.
            if(_list == null)
            {
                PlatformUi.ShowInformation(fragmentContext, "Unable to load assets. Please log in again to reload the page.", "Error", delegate
                {
                    _context.LogExceptionAndSignOut(new UnableToLoadAssetException());
                });
                return;
            }
        }

        #region base

        public override int Count
        {
            get { return _filteredList.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Asset this[int index]
        {
            get { return _filteredList[index]; }
        }

        /// <summary>
        /// Stored in the row's Tag so recycled rows skip FindViewById; deriving from the Java
        /// Object type is what lets it be used as a Tag.
        /// </summary>
        private class ViewHolder : Object
        {
            public TextView Name { get; set; }
            public TextView DriverName { get; set; }
            public TextView StatusHumanized { get; set; }
            public TextView DeviceSerial { get; set; }
            public ImageView StatusIcon { get; set; }
            public ImageView ConnectionIcon { get; set; }
            public ImageView BatteryStatusIcon { get; set; }
            public ImageView ImmobiliseStatusIcon { get; set; }
            public ImageView MoreIcon { get; set; }
            /// <summary>
            /// Rewritten on every bind, so the click handler attached once at creation always sees
            /// the row's current position.
            /// </summary>
            public int Position { get; set; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;
            var view = convertView;
            if (view != null)
                holder = view.Tag as ViewHolder;

            // A recycled view without a holder in its Tag is discarded and a fresh row is
            // inflated.
            if (holder == null)
            {
                holder = new ViewHolder();

                view = ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.AssetListItem, parent, false);

                holder.Name = view.FindViewById<TextView>(Resource.Id.assetItem_assetName);
                holder.DriverName = view.FindViewById<TextView>(Resource.Id.assetItem_driverName);
                holder.StatusHumanized = view.FindViewById<TextView>(Resource.Id.assetItem_status_text);
                holder.StatusIcon = view.FindViewById<ImageView>(Resource.Id.assetItem_status);
                holder.ConnectionIcon = view.FindViewById<ImageView>(Resource.Id.assetItem_connection);
                holder.BatteryStatusIcon = view.FindViewById<ImageView>(Resource.Id.assetItem_battery_status);
                holder.ImmobiliseStatusIcon = view.FindViewById<ImageView>(Resource.Id.assetItem_immobilise_status);
                holder.MoreIcon = view.FindViewById<ImageView>(Resource.Id.assetItem_moreIcon);
                holder.DeviceSerial = view.FindViewById<TextView>(Resource.Id.assetItem_deviceSerial);
                holder.Position = position;

                // Attached only when the row is created and reads holder.Position at click time,
                // so it follows the row through recycling without stacking extra handlers.
                holder.MoreIcon.Click += (s, e) =>
                {
                    _fragmentContext.PromptAssetMenu(holder.Position, view, GravityFlags.Bottom | GravityFlags.Right);
                };

                view.Tag = holder;
            }

            var asset = this[position];

            //populate holder's views
            holder.Name.Text = asset.Name;
            holder.StatusHumanized.Text = asset.StatusHumanized;

            // A null InTrip counts as not in trip.
            var assetInTrip = asset.InTrip.HasValue && asset.InTrip.Value;
            holder.StatusIcon.SetImageDrawable(TripIconRenderer.GetTripIconDrawable(_context, asset.IconName));

            holder.StatusIcon.SetColorFilter(assetInTrip ? _inTripColor : _outOfTripColor);


            // The warning shows when an in-trip asset has not connected recently for its device
            // type, or when any asset's last connection is overdue; otherwise the icon is removed
            // from layout.
            if ((assetInTrip && !Device.ConnectedRecently(asset.LastConnectedUtc, asset.DeviceTypeId)) || Device.ConnectionOverdue(asset.LastConnectedUtc))
            {
                holder.ConnectionIcon.Visibility = ViewStates.Visible;
                holder.ConnectionIcon.SetColorFilter(_connectionWarningColor);
            }
            else
            {
                holder.ConnectionIcon.Visibility = ViewStates.Gone;
            }

            // The driver line needs the organisation's driver feature, the user's access to
            // drivers, an allocated driver id, and a matching driver with a non-blank name in the
            // current organisation info.
            bool hasDriverFunctionality = OrganisationProvider.HasDriverIdFunctionality();
            bool userAccessesToDrivers = hasDriverFunctionality && UserProvider.CanAccessDrivers();
            if (hasDriverFunctionality && userAccessesToDrivers && asset.AllocatedDriverId.HasValue)
            {
                var allocatedDriver = OrganisationProvider.GetCurrentOrganisationInfo().Drivers.FirstOrDefault(d => d.DriverId == asset.AllocatedDriverId);
                if (allocatedDriver != null && !string.IsNullOrWhiteSpace(allocatedDriver.Name))
                {
                    holder.DriverName.Visibility = ViewStates.Visible;
                    holder.DriverName.Text = "Driven by " + allocatedDriver.Name;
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

            // Critical maps to red and Low to orange; any other status maps to transparent, which
            // hides the battery icon below.
            var batteryWarningColor = asset.BatteryLevelStatus == (byte)Api.Model.Enums.BatteryLevelStatus.Critical ? Color.Red : 
                                      asset.BatteryLevelStatus == (byte)Api.Model.Enums.BatteryLevelStatus.Low ? Color.Orange : 
                                      Color.Transparent;

            if (batteryWarningColor != Color.Transparent)
            {
                holder.BatteryStatusIcon.SetColorFilter(batteryWarningColor);
                holder.BatteryStatusIcon.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.BatteryStatusIcon.Visibility = ViewStates.Gone;
            }

            holder.ImmobiliseStatusIcon.Visibility = asset.ImmobilisedOrAboutToBeImmobilised ? ViewStates.Visible : ViewStates.Gone;

            // Runs after the earlier colour and driver settings so a disabled asset overrides
            // them: the driver line reads Disabled and the status and connection icons turn grey.
            if (!asset.IsEnabled)
            {
                holder.DriverName.Visibility = ViewStates.Visible;
                holder.DriverName.Text = "Disabled";
                holder.StatusIcon.SetColorFilter(Color.Gray);
                holder.ConnectionIcon.SetColorFilter(Color.Gray);
            }

            // Keeps the holder in step with this bind, since a recycled row may have shown a
            // different position before.
            holder.Position = position;

            if (_shouldDisplayAssetSerials)
            {
                holder.DeviceSerial.Text = asset.DeviceSerial;
                holder.DeviceSerial.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DeviceSerial.Visibility = ViewStates.Gone;
            }

            return view;
        }

        #endregion

        /// <summary>
        /// Replaces the full list and reapplies the given filter text, which also rebuilds the
        /// section index and notifies the view.
        /// </summary>
        public void Refresh(List<Asset> list, string nameFilter)
        {
            _list = list;
            Filter(nameFilter);
        }

        public Asset ElementAt(int position)
        {
            return _filteredList[position];
        }

        /// <summary>
        /// Text matching is a case-insensitive substring test on name or non-blank serial, so an
        /// empty filter keeps every asset; nameFilter and every asset Name must be non-null because
        /// both are lowered without checks. Department and project filters then narrow the result,
        /// each only when the current filter reports it as applied.
        /// </summary>
        public void Filter(string nameFilter)
        {
            // With no list the adapter shows nothing: empty filtered list, no serials and an empty
            // section index, then a redraw.
            if (_list == null)
            {
                _filteredList = new List<Asset>();
                _shouldDisplayAssetSerials = false;
                BuildSectionIndex();
                NotifyDataSetChanged();
                return;
            }

            // For example filter "ab" keeps an asset named "Cab 7" and one with serial "XAB12",
            // but not "Van" with serial "V1".
            _filteredList = _list.Where(x => x.Name.ToLower().Contains(nameFilter.ToLower()) || 
                                             (!string.IsNullOrWhiteSpace(x.DeviceSerial) && x.DeviceSerial.ToLower().Contains(nameFilter.ToLower()))).ToList();
            var assetFilter = AssetFilterProvider.GetCurrentAssetFilter();
            if (assetFilter != null)
            {
                if (assetFilter.IsDepartmentFilterApplied())
                {
                    _filteredList = _filteredList.Where(x => x.DepartmentId.HasValue && x.DepartmentId.Value == assetFilter.DepartmentId.Value).ToList();
                }

                if (assetFilter.IsProjectFilterApplied())
                {
                    _filteredList = _filteredList.Where(x => x.ProjectId.HasValue && x.ProjectId.Value == assetFilter.ProjectId.Value).ToList();
                }
            }

            // Checks the full list rather than the filtered one, so serials can show even when the
            // asset whose serial matched was removed by the department or project filter.
            _shouldDisplayAssetSerials = !string.IsNullOrWhiteSpace(nameFilter) && _list.Exists(x => !string.IsNullOrWhiteSpace(x.DeviceSerial) && x.DeviceSerial.ToLower().Contains(nameFilter.ToLower()));
            BuildSectionIndex();

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Example: filtered names Apple, avocado, Bus give A at 0 and B at 2; upper-casing the
        /// first character puts both cases in one section. Every name needs at least one character
        /// for ElementAt(0).
        /// </summary>
        private void BuildSectionIndex()
        {
            _alphaIndex = new Dictionary<string, int>();
            for (var x = 0; x < _filteredList.Count; x++)
            {
                var key = _filteredList[x].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(key))
                    _alphaIndex.Add(key, x);
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = Array.ConvertAll(_assetSections, delegate(string section) { return ((Object)section); });
        }

        /// <summary>
        /// Turns a section number into its label and then into that label's first position; with A
        /// at 0 and B at 2, section 1 gives 2.
        /// </summary>
        public int GetPositionForSection(int section)
        {
            return _alphaIndex[_assetSections[section]];
        }

        /// <summary>
        /// Scans sections in order and returns the last one whose start is at or before position;
        /// with A at 0 and B at 2, position 1 gives 0 and position 3 gives 1. With no sections the
        /// answer is 0.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            int prevSection = 0;
            for (var i = 0; i < _assetSections.Length; i++)
            {
                if (GetPositionForSection(i) > position)
                    break;
                prevSection = i;
            }
            return prevSection;
        }

        /// <summary>
        /// Returns the array built by the last BuildSectionIndex call, so it changes whenever
        /// Filter runs.
        /// </summary>
        public Object[] GetSections()
        {
            return _sectionsObjects;
        }
    }
}
