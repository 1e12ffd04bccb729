/*
 * Binds assets to an Android list, filtering them by a case-insensitive substring of the name or
 * device serial and indexing the filtered rows by the first letter of each name for fast
 * scrolling. Filter derives the filtered list, the serial-display flag and the letter index
 * together, and Count, the indexer, ElementAt and GetView all read the filtered list. Each row
 * shows trip status, connection and battery warnings and an optional driver line, and its menu
 * icon hands the current row position back to the owning fragment. When the constructor receives a
 * null list, it shows an error whose callback logs an exception and signs the user out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetsListAdapter : BaseAdapter<Asset>, ISectionIndexer
    {
        private readonly BaseActivity _context;

        private readonly BaseAssetsFragment _fragmentContext;

        private List<Asset> _list;

        /// <summary>
        /// Subset of _list matching the current filter; everything the list view shows comes from
        /// here.
        /// </summary>
        private List<Asset> _filteredList;

        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IPlatformUi _platformUi;

        private string[] _assetSections;
        private Java.Lang.Object[] _sectionsObjects;
        /// <summary>
        /// Maps an upper-cased first letter to the first filtered position whose name starts with
        /// it; _assetSections holds its keys in enumeration order and _sectionsObjects the same
        /// keys boxed for Android.
        /// </summary>
        private Dictionary<string, int> _alphaIndex;

        private readonly Color _inTripColor;
        private readonly Color _outOfTripColor;
        private readonly Color _connectionWarningColor;

        /// <summary>
        /// True when the current filter matches some asset's serial; every row then shows its
        /// serial.
        /// </summary>
        private bool _shouldDisplayAssetSerials;

        protected IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());
        protected IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());
        protected IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public AssetsListAdapter(BaseActivity context, BaseAssetsFragment fragmentContext, List<Asset> list)
        {
            _context = context;
            _fragmentContext = fragmentContext;
            _list = list;
            _inTripColor = new Color(ContextCompat.GetColor(context, Resource.Color.intrip_text_color));
            _outOfTripColor = new Color(ContextCompat.GetColor(context, Resource.Color.out_of_trip_text_color));
            _connectionWarningColor = new Color(ContextCompat.GetColor(context, Resource.Color.colorPrimaryDark));

            // Runs before the null check, so _filteredList and the index exist and Count works
            // even when no list was given.
            Filter(String.Empty);

            if (_list == null)
            {
                PlatformUi.ShowInformation(fragmentContext, "Unable to load assets. Please log in again to reload the page.", "Error", () =>
                {
                    _context.LogExceptionAndSignOut(new UnableToLoadAssetException());
                });
                return;
            }
            
            // Builds the index over the whole list; with the empty filter just applied, this
            // covers the same assets as the filtered list. Every name needs at least one
            // character, since ElementAt(0) throws on an empty string.
            _alphaIndex = new Dictionary<string, int>();
            for (var i = 0; i < _list.Count(); i++)
            {
                var letter = _list[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(letter))
                {
                    _alphaIndex.Add(letter, i);
                }
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = new Java.Lang.Object[_assetSections.Length];
            _sectionsObjects = Array.ConvertAll<string, Java.Lang.Object>(_assetSections, section => section);
        }

        public override int Count => _filteredList.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Asset this[int index] => _filteredList[index];

        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView DriverName { get; set; }
            public TextView StatusHumanized { get; set; }
            public TextView DeviceSerial { get; set; }
            public ImageView StatusIcon { get; set; }
            public ImageView ConnectionIcon { get; set; }
            public ImageView BatteryStatusIcon { get; set; }
            public ImageView MoreIcon { get; set; }
            /// <summary>
            /// Row index last bound to this holder; the menu click handler reads it at click time.
            /// </summary>
            public int Position { get; set; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;
            var view = convertView;
            if (view != null)
                holder = view.Tag as ViewHolder;

            if (holder == null)
            {
                holder = new ViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.LayoutListViewAssets, parent, false);
                holder.Name = view.FindViewById<TextView>(Resource.Id.asset_name);
                holder.DriverName = view.FindViewById<TextView>(Resource.Id.asset_driver_name);
                holder.StatusHumanized = view.FindViewById<TextView>(Resource.Id.asset_status_humanized);
                holder.StatusIcon = view.FindViewById<ImageView>(Resource.Id.asset_status_icon);
                holder.ConnectionIcon = view.FindViewById<ImageView>(Resource.Id.asset_connected_icon);
                holder.BatteryStatusIcon = view.FindViewById<ImageView>(Resource.Id.asset_battery_status_icon);
                holder.MoreIcon = view.FindViewById<ImageView>(Resource.Id.asset_special_features_menu_icon);
                holder.DeviceSerial = view.FindViewById<TextView>(Resource.Id.asset_serial);
                holder.Position = position;

                // The handler is attached only when the row is created and captures the holder, so
                // it reports holder.Position as updated on each later bind, not the position at
                // creation.
                holder.MoreIcon.Click += (s, e) => _fragmentContext.PromptAssetMenu(holder.Position, view, GravityFlags.Bottom | GravityFlags.Right);

                view.Tag = holder;
            }

            var item = this[position];

            holder.Name.Text = item.Name;
            holder.StatusHumanized.Text = item.StatusHumanized;
            
            // InTrip is nullable; null counts as not in trip.
            var inTrip = item.InTrip == true;

            holder.StatusIcon.SetImageDrawable(TripIconRenderer.GetTripIconDrawable(_context, item.IconName));
            holder.StatusIcon.SetColorFilter(inTrip ? _inTripColor : _outOfTripColor);

            // The warning icon appears when an in-trip asset has not connected recently for its
            // device type, or when any asset's connection is overdue.
            if ((inTrip && !Device.ConnectedRecently(item.LastConnectedUtc, item.DeviceTypeId)) || Device.ConnectionOverdue(item.LastConnectedUtc))
            {
                holder.ConnectionIcon.Visibility = ViewStates.Visible;
                holder.ConnectionIcon.SetColorFilter(_connectionWarningColor);
            }
            else
            {
                holder.ConnectionIcon.Visibility = ViewStates.Gone;
            }

            // The driver line needs the driver-ID feature, driver access, an allocated driver
            // found in the organisation's driver list and a non-blank name; every other case hides
            // it.
            if (OrganisationProvider.HasDriverIdFunctionality() && UserProvider.CanAccessDrivers())
            {
                if (item.AllocatedDriverId != null)
                {         
                    var driver = OrganisationProvider.GetCurrentOrganisationInfo().Drivers.FirstOrDefault(d => d.DriverId == item.AllocatedDriverId);
                    if (driver != null && !string.IsNullOrWhiteSpace(driver.Name))
                    {
                        holder.DriverName.Visibility = ViewStates.Visible;
                        holder.DriverName.Text = "Driven by " + driver.Name;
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

            // Critical maps to red, Low to orange and any other level to Transparent, which hides
            // the icon.
            var batteryStatusColor = item.BatteryLevelStatus == (int) BatteryLevelStatus.Critical ? Color.Red : (item.BatteryLevelStatus == (int) BatteryLevelStatus.Low ? Color.Orange : Color.Transparent);
            if (batteryStatusColor != Color.Transparent)
            {
                holder.BatteryStatusIcon.SetColorFilter(batteryStatusColor);
                holder.BatteryStatusIcon.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.BatteryStatusIcon.Visibility = ViewStates.Gone;
            }

            // Runs after the driver and icon logic so a disabled asset overrides them: the driver
            // line reads "Disabled" and both icons turn gray.
            if (!item.IsEnabled)
            {
                holder.DriverName.Visibility = ViewStates.Visible;
                holder.DriverName.Text = "Disabled";
                holder.StatusIcon.SetColorFilter(Color.Gray);
                holder.ConnectionIcon.SetColorFilter(Color.Gray);
            }

            // Set on every bind so that a recycled view's menu click reports the row it now shows.
            holder.Position = position;

            // Serials are shown on every row only while the filter matches some serial.
            if (_shouldDisplayAssetSerials)
            {
                holder.DeviceSerial.Text = item.DeviceSerial;
                holder.DeviceSerial.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DeviceSerial.Visibility = ViewStates.Gone;
            }

            return view;
        }

        public void Refresh(List<Asset> list, string filter)
        {
            // Replaces the source list and reapplies the filter, which rebuilds the index and
            // notifies the view.
            _list = list;
            Filter(filter);
        }

        public Asset ElementAt(int position)
        {
            return _filteredList[position];
        }

        public void Filter(string filter)
        {
            if (_list == null)
            {
                _filteredList = new List<Asset>();
                _shouldDisplayAssetSerials = false;
                BuildSectionIndex();
                NotifyDataSetChanged();
                return;
            }

            // Case-insensitive substring match on the name, or on the serial when one is set; an
            // empty filter keeps every asset, and the filter must not be null. Filter "ab" keeps
            // "Cab 1" and an asset with serial "XAB9".
            _filteredList = _list.Where(x => x.Name.ToLower().Contains(filter.ToLower()) || (!string.IsNullOrWhiteSpace(x.DeviceSerial) && x.DeviceSerial.ToLower().Contains(filter.ToLower()))).ToList();
            // Checked against the whole list, not the filtered one; a blank filter never shows
            // serials.
            _shouldDisplayAssetSerials = !string.IsNullOrWhiteSpace(filter) && _list.Exists((x) => !string.IsNullOrWhiteSpace(x.DeviceSerial) && x.DeviceSerial.ToLower().Contains(filter.ToLower()));
            BuildSectionIndex();
            NotifyDataSetChanged();
        }

        private void BuildSectionIndex()
        {
            // Each letter keeps the first index where it appears: names Alpha, Bravo, Beta,
            // Charlie give A→0, B→1, C→3.
            _alphaIndex = new Dictionary<string, int>();
            for (var i = 0; i < _filteredList.Count; i++)
            {
                var letter = _filteredList[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(letter))
                {
                    _alphaIndex.Add(letter, i);
                }
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = Array.ConvertAll<string, Java.Lang.Object>(_assetSections, section => section);
        }
 
        public int GetPositionForSection(int section)
        {
            // No bounds check: section must be a valid index into _assetSections.
            return _alphaIndex[_assetSections[section]];
        }

        public int GetSectionForPosition(int position)
        {
            // Walks sections in order, keeping the last one that starts at or before position:
            // with A→0, B→1, C→3, position 2 stops at C and returns 1 (B). With no sections it
            // returns 0.
            var prevSection = 0;
            for (var i = 0; i < _assetSections.Length; i++)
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
            // Letters in the same order as _assetSections, so section numbers here match
            // GetPositionForSection.
            return _sectionsObjects;
        }
    }
}
