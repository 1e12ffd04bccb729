/*
 * Feeds an Android sticky-header list of trips, with one header per local calendar day showing the
 * date and that day's total distance. The constructor resolves the signed-in user for number and
 * distance formatting, loads the asset list and then calls SortTripList, which groups trips by day
 * and fills the trip list, section indices and section labels. GetView, GetHeaderView, GetHeaderId
 * and the ISectionIndexer methods all read that shared state. Refresh rebuilds the same state and
 * redraws the list. ElementAt returns a tapped trip and, as a side effect, points the trip
 * provider at that trip's asset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using Java.Lang;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class TripsListAdapter : BaseAdapter<Trip>, IStickyListHeadersAdapter, ISectionIndexer
    {
        #region Members
        
        private readonly BaseActivity _context;
        private List<Trip> _tripList;
        private readonly List<Asset> _assetList;
        /// <summary>
        /// Positions in the list last passed to SortTripList where each new day key first appears,
        /// one per section and in first-appearance order.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Day-key strings boxed as Java objects, returned as the section labels by GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;
        private readonly bool _isDriverTrips;
        /// <summary>
        /// Only computed in driver mode; when true, GetView shows each row's asset name.
        /// </summary>
        private bool _hasMultipleAssets;
        private readonly User _user;
        /// <summary>
        /// Group separator, at most two decimals and no trailing zeros: 12345.6 becomes 12,345.6
        /// and 0.004 becomes 0.
        /// </summary>
        private readonly string _decimalValueSpecifier;
        private readonly NumberFormatInfo _numberFormat;

        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;
        private IPlatformUi _platformUi;
        #endregion

        #region Dependency injection
        
        /// <summary>
        /// Resolved from the Unity container on first access and then cached; the next two
        /// properties work the same way.
        /// </summary>
        protected ITripProvider TripProvider
        {
            get
            {
                return _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());
            }
        }

        protected IUserProvider UserProvider
        {
            get
            {
                return _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
            }
        }

        public IPlatformUi PlatformUi
        {
            get
            {
                return _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
            }
        }
        #endregion

        public TripsListAdapter(BaseActivity context, List<Trip> trips, bool isDriverTrips) : base()
        {
            _context = context;
            _isDriverTrips = isDriverTrips;
            // The user is read once here, so later changes to the user's separators or units do
            // not reach an existing adapter.
            _user = UserProvider.GetAuthenticatedUser();
            _decimalValueSpecifier = "{0:#,##0.##}";
            _numberFormat = new NumberFormatInfo
            {
                NumberGroupSeparator = _user.GroupSeparator.ToString(),
                NumberDecimalSeparator = _user.DecimalSeparator.ToString()
            };
            // Multiple assets means at least one trip differs from the first trip's AssetId; for
            // example, asset ids 4, 4, 7 give true.
            if (_isDriverTrips && trips.Count > 0)
            {
                var initialAssetId = trips.ElementAt(0).AssetId;
                _hasMultipleAssets = !trips.TrueForAll(t => t.AssetId == initialAssetId);
            }

            var assetProvider = Infrastructure.Unity.Container.Resolve<IAssetProvider>();
            try
            {
                // Loads all assets up front so GetView and ElementAt can match an asset id to its
                // name and object.
                _assetList = assetProvider.LoadAll(false);
            }
            catch (Exception e)
            {
                // On failure the user is told to log in again, and the sign-out runs in the dialog
                // callback. The adapter still gets an empty list so Count and the section arrays
                // are not null, and _assetList stays null.
                PlatformUi.ShowInformation(this, "Please login to re-authenticate", "Error While Loading Assets", () =>
                {
                    _context.LogExceptionAndSignOut(e);
                });
                
                SortTripList(new List<Trip>());
                return;
            }

            SortTripList(trips);
        }

        #region Base adapter overrides

        public override int Count
        {
            get { return _tripList.Count; }
        }

        public override Trip this[int index]
        {
            get { return _tripList[index]; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Reuses a recycled row when its Tag holds an ItemViewHolder; otherwise it inflates a new
        /// row and caches its child views in a new holder.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;

            View view = convertView;
            var item = this[position];
            if (convertView != null)
                holder = convertView.Tag as ItemViewHolder;
            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.trip_list_item, parent, false);

                holder.StartTime = view.FindViewById<TextView>(Resource.Id.TLiTlStartTime);
                holder.EndTime = view.FindViewById<TextView>(Resource.Id.TLiTvEndTime);
                holder.Duration = view.FindViewById<TextView>(Resource.Id.TLiTlDuration);
                holder.Distance = view.FindViewById<TextView>(Resource.Id.TLiTvDistance);
                holder.AssetImage = view.FindViewById<ImageView>(Resource.Id.TLiIvAsset);
                holder.Asset = view.FindViewById<TextView>(Resource.Id.TLiTvAsset);
                holder.Start = view.FindViewById<TextView>(Resource.Id.TLiTvStart);
                holder.End = view.FindViewById<TextView>(Resource.Id.TLiTvEnd);
                holder.Designation = view.FindViewById<TextView>(Resource.Id.TLiTvDesignation);
                holder.CommentImage = view.FindViewById<ImageView>(Resource.Id.TLiIvComment);
                holder.Comment = view.FindViewById<TextView>(Resource.Id.TLiTvComment);
                holder.DriverImage = view.FindViewById<ImageView>(Resource.Id.TLiIvDriver);
                holder.Driver = view.FindViewById<TextView>(Resource.Id.TLiTvDriver);
                holder.StopDuration = view.FindViewById<TextView>(Resource.Id.TLiTvStopTime);
                view.Tag = holder;
            }

            holder.StartTime.Text = item.StartTimeUtc.ToLocalTime().ToString("HH:mm");

            // The end time comes from EndTimeUtc when present; otherwise it is the start time plus
            // DurationSeconds. For example, a 10:15 start plus 2700 s shows 11:00 and a 45-minute
            // duration.
            if (item.EndTimeUtc != null)
            {
                holder.EndTime.Text = item.EndTimeUtc?.ToLocalTime().ToString("HH:mm");
                holder.Duration.Text = TimeSpanHumanizer.HumanizeTimespan(item.EndTimeUtc.Value - item.StartTimeUtc);
            }
            else if (item.DurationSeconds != null)
            {
                holder.EndTime.Text = item.StartTimeUtc.ToLocalTime().AddSeconds(item.DurationSeconds.Value).ToString("HH:mm");
                holder.Duration.Text = TimeSpanHumanizer.HumanizeTimespan(TimeSpan.FromSeconds(item.DurationSeconds.Value));
            }

            // Meters are converted to miles or kilometers. For example, 12345 m shows as 12.35 km
            // or, with imperial units, 7.67 mi.
            if (_user.UseImperialDistance)
            {
                holder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, item.DistanceMeters * 0.00062137) + " mi";
            }
            else
            {
                holder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, item.DistanceMeters * 0.001) + " km";
            }

            // Without driver mode, the driver's name shows only when DriverId is positive, and the
            // asset row is always hidden. In driver mode the driver row is hidden instead.
            if (!_isDriverTrips)
            {
                holder.AssetImage.Visibility = ViewStates.Gone;
                holder.Asset.Visibility = ViewStates.Gone;

                if (item.DriverId > 0)
                {
                    holder.DriverImage.Visibility = ViewStates.Visible;
                    holder.Driver.Visibility = ViewStates.Visible;
                    holder.Driver.Text = item.DriverName;
                }
                else
                {
                    holder.DriverImage.Visibility = ViewStates.Gone;
                    holder.Driver.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                holder.DriverImage.Visibility = ViewStates.Gone;
                holder.Driver.Visibility = ViewStates.Gone;

                if (_hasMultipleAssets)
                {
                    holder.AssetImage.Visibility = ViewStates.Visible;
                    holder.Asset.Visibility = ViewStates.Visible;
                    // A trip whose asset is missing from the loaded list shows "Unknown asset".
                    Asset asset = _assetList.FirstOrDefault(a => a.Id == item.AssetId);
                    holder.Asset.Text = asset != null ? asset.Name : "Unknown asset";
                }
                else
                {
                    holder.AssetImage.Visibility = ViewStates.Gone;
                    holder.Asset.Visibility = ViewStates.Gone;
                }


            }

            holder.Start.Text = item.StartLocation;
            holder.End.Text = item.EndLocation;
            holder.Designation.Text = item.IsBusiness ? "Business" : "Private";
            if (string.IsNullOrEmpty(item.Comment))
            {
                holder.CommentImage.Visibility = ViewStates.Gone;
                holder.Comment.Visibility = ViewStates.Gone;
            }
            else
            {
                holder.CommentImage.Visibility = ViewStates.Visible;
                holder.Comment.Visibility = ViewStates.Visible;
                holder.Comment.Text = item.Comment;
            }

            // The stop duration shows only without driver mode and only when StopTimeSeconds has a
            // value.
            if (_isDriverTrips || item.StopTimeSeconds == null)
            {
                holder.StopDuration.Visibility = ViewStates.Gone;
            }
            else
            {
                holder.StopDuration.Visibility = ViewStates.Visible;
                holder.StopDuration.Text = "Stopped for " + TimeSpanHumanizer.HumanizeTimespan(TimeSpan.FromSeconds(item.StopTimeSeconds.Value));

            }

            return view;
        }

        /// <summary>
        /// Builds the day header for the row at this position, reusing convertView's cached
        /// HeaderViewHolder when one is given.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;
            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.trip_list_header, parent, false);

                holder.Date = convertView.FindViewById<TextView>(Resource.Id.TLhTvDate);
                holder.Distance = convertView.FindViewById<TextView>(Resource.Id.TLhTvDistance);
                holder.DistanceImage = convertView.FindViewById<ImageView>(Resource.Id.TLhIvDistance);

                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            DateTime date = _tripList[position].StartTimeUtc.ToLocalTime();
            // Same format as the day key built in SortTripList: weekday, day number, invariant
            // abbreviated month, year.
            holder.Date.Text = string.Format("{0} {1} {2} {3}", date.DayOfWeek, date.Day, date.ToString("MMM", CultureInfo.InvariantCulture), date.Year);
            
            // Sums the distance of every trip whose start falls on the same local short date,
            // counting a null DistanceMeters as 0. For example, trips of 5000 m and 7345 m give
            // 12.35 km.
            int dayDistance = _tripList.Where(t => t.StartTimeUtc.ToLocalTime().ToShortDateString() == date.ToShortDateString()).Sum(t => t.DistanceMeters ?? 0);
            if (_user.UseImperialDistance)
            {
                holder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, dayDistance * 0.00062137) + " mi";
            }
            else
            {
                holder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, dayDistance * 0.001) + " km";
            }
            holder.DistanceImage.Visibility = ViewStates.Visible;

            return convertView;
        }

        /// <summary>
        /// Trips on the same local day share one header because their short date strings, and so
        /// the string hashes, are equal.
        /// </summary>
        public long GetHeaderId(int position)
        {
            return _tripList[position].StartTimeUtc.ToLocalTime().ToShortDateString().GetHashCode();
        }

        /// <summary>
        /// Out-of-range sections are clamped to the first or last section. For example, with
        /// indices [0, 3, 7], section 5 gives 7 and section -1 gives 0. An empty index array gives
        /// 0.
        /// </summary>
        public int GetPositionForSection(int section)
        {
            if (_sectionIndices.Length == 0) return 0;

            if (section >= _sectionIndices.Length)
            {
                section = _sectionIndices.Length - 1;
            }
            else if (section < 0)
            {
                section = 0;
            }
            return _sectionIndices[section];
        }

        /// <summary>
        /// Returns the last section whose start index is at or below the position. With indices [0,
        /// 3, 7], position 5 gives 1 and position 9 gives 2. With no sections the result is -1.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            for (var i = 0; i < _sectionIndices.Length; i++)
            {
                if (position < _sectionIndices[i]) return i - 1;
            }
            return _sectionIndices.Length - 1;
        }

        public Object[] GetSections()
        {
            return _sectionDates;
        }
        #endregion

        #region Public methods
        
        /// <summary>
        /// Rebuilds the grouped list before recomputing the asset flag, since the flag is read from
        /// _tripList. With an empty list, the previous flag value is kept.
        /// </summary>
        public void Refresh(List<Trip> trips)
        {
            SortTripList(trips);
            if (_isDriverTrips && _tripList.Count > 0)
            {
                var initialAssetId = _tripList.ElementAt(0).AssetId;
                _hasMultipleAssets = !_tripList.TrueForAll(t => t.AssetId == initialAssetId);
            }
            // Tells the list view to requery Count and redraw its rows and headers.
            NotifyDataSetChanged();
        }

        /// <summary>
        /// When assets were loaded, sets the trip's asset as the trip provider's target, or returns
        /// null if no asset matches. When asset loading failed, _assetList is null and the trip is
        /// returned without setting a target.
        /// </summary>
        public Trip ElementAt(int position)
        {
            var selectedTrip = _tripList[position];
            if (_assetList != null)
            {
                var selectedAsset = _assetList.FirstOrDefault(a => a.Id == selectedTrip.AssetId);

                if (selectedAsset != null)
                {
                    TripProvider.SetTargetAsset(selectedAsset);
                }
                else
                {
                    return null;
                }
            }
            return selectedTrip;
        }
        #endregion

        /// <summary>
        /// Groups trips by local-day key, keeping the day order in which days first appear in the
        /// input. Each day's trips are then sorted newest first and appended to a new _tripList.
        /// </summary>
        private void SortTripList(IReadOnlyList<Trip> trips)
        {
            Dictionary<string, List<Trip>> tripMap = new Dictionary<string, List<Trip>>();
            List<int> indices = new List<int>();

            for (int i = 0; i < trips.Count; i++)
            {
                DateTime date = trips[i].StartTimeUtc.ToLocalTime();
                // The key is built from the local time, so a trip near midnight UTC can fall on a
                // different day than its UTC date.
                string dateKey = string.Format("{0} {1} {2} {3}", date.DayOfWeek, date.Day, date.ToString("MMM", CultureInfo.InvariantCulture), date.Year);

                if (tripMap.ContainsKey(dateKey))
                {
                    tripMap[dateKey].Add(trips[i]);
                }
                else
                {
                    tripMap.Add(dateKey, new List<Trip>() { trips[i] });
                    // Only the first trip of each new day records its position, taken from the
                    // input list.
                    indices.Add(i);
                }
            }

            _sectionIndices = indices.ToArray();
            // The ordering of these keys is used for both the section labels and the rebuilt trip
            // list.
            var dateList = tripMap.Keys.ToArray();
            _sectionDates = Array.ConvertAll(dateList, (string k) => (Object)k);

            _tripList = new List<Trip>();
            foreach (var n in dateList)
            {
                tripMap[n] = tripMap[n].OrderByDescending(t => t.StartTimeUtc).ToList();
                _tripList.AddRange(tripMap[n]);
            }
        }

        /// <summary>
        /// Extends Java.Lang.Object so it can be stored in View.Tag and read back on recycled rows.
        /// </summary>
        private class ItemViewHolder : Object
        {
            public TextView StartTime { get; set; }
            public TextView EndTime { get; set; }
            public TextView Duration { get; set; }
            public TextView Distance { get; set; }
            public ImageView AssetImage { get; set; }
            public TextView Asset { get; set; }
            public TextView Start { get; set; }
            public TextView End { get; set; }
            public TextView Designation { get; set; }
            public ImageView CommentImage { get; set; }
            public TextView Comment { get; set; }
            public ImageView DriverImage { get; set; }
            public TextView Driver { get; set; }
            public TextView StopDuration { get; set; }
        }

        /// <summary>
        /// Extends Java.Lang.Object for the same reason, so GetHeaderView can cast convertView.Tag
        /// back to it.
        /// </summary>
        private class HeaderViewHolder : Object
        {
            public TextView Date { get; set; }
            public TextView Distance { get; set; }
            public ImageView DistanceImage { get; set; }
        }
    }
    

}
