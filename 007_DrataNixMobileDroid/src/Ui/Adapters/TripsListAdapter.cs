/*
 * Feeds an Android sticky-header list with trips grouped by the local calendar day they started
 * on, with one header per day. The constructor reads the signed-in user's distance unit and
 * separator settings and loads the asset list. It then calls SortTripList, which builds the row
 * list, the per-day start positions and the day labels. GetView, GetHeaderView, GetHeaderId and
 * the section methods all read that state. Refresh reruns the grouping on new data, and ElementAt
 * returns a chosen trip while pointing the trip provider at that trip's asset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class TripsListAdapter : BaseAdapter<Trip>, IStickyListHeadersAdapter
    {
        private readonly BaseActivity _context;
        /// <summary>
        /// Rows in display order, replaced by each SortTripList call with a new list, so the
        /// caller's list is never reordered.
        /// </summary>
        private List<Trip> _tripList;
        private readonly List<Asset> _assetList;
        /// <summary>
        /// Positions in the list passed to SortTripList where each new day first appears, one per
        /// day. They point at group starts in _tripList when that input already keeps each day's
        /// trips together.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Day labels in the order of the grouping dictionary's keys, the same order SortTripList
        /// uses to lay out the row groups. They are handed to the list's section index by
        /// GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;

        private readonly bool _isDriverTrips;
        /// <summary>
        /// Set only for driver lists whose trips have differing AssetIds, which turns on the asset
        /// name in each row.
        /// </summary>
        private bool _hasMultipleAssets;
        private readonly User _user;
        /// <summary>
        /// Adds group separators, keeps at least one integer digit and at most two decimals. For
        /// example, 1234.567 becomes 1,234.57 with comma grouping and dot decimals.
        /// </summary>
        private readonly string _decimalValueSpecifier;
        private readonly NumberFormatInfo _numberFormat;

        private ITripProvider _tripProvider;

        /// <summary>
        /// Resolved from the Unity container on first use and cached in the backing field. Within
        /// this adapter, only ElementAt uses it.
        /// </summary>
        protected ITripProvider TripProvider =>
            _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());

        private IUserProvider _userProvider;

        protected IUserProvider UserProvider =>
            _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        private IPlatformUi _platformUi;

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());


        public TripsListAdapter(BaseActivity context, List<Trip> trips, bool isDriverTrips)
        {
            _context = context;
            _isDriverTrips = isDriverTrips;
            // A signed-in user is expected here. The user's unit and separator settings are read
            // once and are not re-read on Refresh.
            _user = UserProvider.GetAuthenticatedUser();


            // The invariant culture's NumberFormat is read-only, so it is cloned before the user's
            // separators are set on it.
            _numberFormat = (NumberFormatInfo) CultureInfo.InvariantCulture.NumberFormat.Clone();
            _numberFormat.NumberDecimalSeparator = _user.DecimalSeparator.ToString();
            _numberFormat.NumberGroupSeparator = _user.GroupSeparator.ToString();
            _decimalValueSpecifier = "{0:#,##0.##}";

            // Compares every trip's AssetId with the first one, so a single differing trip marks
            // the list as multi-asset. An empty list leaves the flag false.
            if (_isDriverTrips && trips.Count > 0)
            {
                var initialAssetId = trips.ElementAt(0).AssetId;
                _hasMultipleAssets = !trips.TrueForAll(t => t.AssetId == initialAssetId);
            }

            var assetProvider = Infrastructure.Unity.Container.Resolve<IAssetProvider>();

            // If loading assets throws, the user is asked to log in again. The exception is logged
            // and sign-out runs from the callback given to ShowInformation. The adapter then
            // starts empty with _assetList left null, which ElementAt checks.
            try
            {
                _assetList = assetProvider.LoadAll(false);
            }
            catch (Exception e)
            {
                PlatformUi.ShowInformation(this, "Please login to re-authenticate", "Error While Loading Assets",
                    () => { _context.LogExceptionAndSignOut(e); });
                // SortTripList still runs so that _tripList and _sectionIndices are non-null for
                // Count and the section methods.
                SortTripList(new List<Trip>());
                return;
            }

            SortTripList(trips);
        }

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
        /// Reuses the holder cached in a recycled view's Tag, or inflates a fresh row and caches
        /// its lookups. Each visibility check sets both branches so a recycled row does not keep
        /// another trip's visibility.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder viewHolder = null;
            var view = convertView;

            var item = this[position];

            if (view != null)
            {
                viewHolder = view.Tag as ItemViewHolder;
            }

            if (viewHolder == null)
            {
                viewHolder = new ItemViewHolder();
                view = ((BaseActivity) _context).LayoutInflater.Inflate(Resource.Layout.ListTrip, parent, false);
                viewHolder.StartTime = view.FindViewById<TextView>(Resource.Id.list_starttime);
                viewHolder.EndTime = view.FindViewById<TextView>(Resource.Id.list_endtime);
                viewHolder.Duration = view.FindViewById<TextView>(Resource.Id.list_duration);
                viewHolder.Distance = view.FindViewById<TextView>(Resource.Id.list_distance);
                viewHolder.AssetImage = view.FindViewById<ImageView>(Resource.Id.list_assetimage);
                viewHolder.Asset = view.FindViewById<TextView>(Resource.Id.list_asset);
                viewHolder.Start = view.FindViewById<TextView>(Resource.Id.list_start);
                viewHolder.End = view.FindViewById<TextView>(Resource.Id.list_end);
                viewHolder.Designation = view.FindViewById<TextView>(Resource.Id.list_designation);
                viewHolder.CommentImage = view.FindViewById<ImageView>(Resource.Id.list_commentimage);
                viewHolder.Comment = view.FindViewById<TextView>(Resource.Id.list_comment);
                viewHolder.DriverImage = view.FindViewById<ImageView>(Resource.Id.list_driverimage);
                viewHolder.Driver = view.FindViewById<TextView>(Resource.Id.list_driver);
                viewHolder.StopDuration = view.FindViewById<TextView>(Resource.Id.list_stopduration);

                view.Tag = viewHolder;
            }

            // Times are converted to the device's local zone and shown in 24-hour form.
            viewHolder.StartTime.Text = item.StartTimeUtc.ToLocalTime().ToString("HH:mm");

            // The end time comes from EndTimeUtc when present; otherwise it is start plus
            // DurationSeconds. For example, an 08:15 start with 1800 seconds shows 08:45 and a
            // 30-minute duration.
            if (item.EndTimeUtc != null)
            {
                viewHolder.EndTime.Text = item.EndTimeUtc?.ToLocalTime().ToString("HH:mm");
                viewHolder.Duration.Text = TimeSpanHumanizer.HumanizeTimespan(item.EndTimeUtc.Value -
                                                                              item.StartTimeUtc);
            }
            else if (item.DurationSeconds != null)
            {
                viewHolder.EndTime.Text = item.StartTimeUtc.ToLocalTime().AddSeconds(item.DurationSeconds.Value)
                    .ToString("HH:mm");
                viewHolder.Duration.Text =
                    TimeSpanHumanizer.HumanizeTimespan(TimeSpan.FromSeconds(item.DurationSeconds.Value));
            }

            // Meters are multiplied by 0.00062137 for miles or 0.001 for kilometers. For example,
            // 12345.678 m shows as 7.67 mi or 12.35 km. A null DistanceMeters gives a null
            // product, which formats as empty text followed by the unit.
            if (_user.UseImperialDistance)
                viewHolder.Distance.Text =
                    string.Format(_numberFormat, _decimalValueSpecifier,
                        item.DistanceMeters * 0.00062137) + " mi";
            else
                viewHolder.Distance.Text =
                    string.Format(_numberFormat, _decimalValueSpecifier, item.DistanceMeters * 0.001) +
                    " km";

            // Non-driver lists hide the asset and show the driver only for a positive DriverId.
            // Driver lists hide the driver and show the asset only when the trips span several
            // assets.
            if (!_isDriverTrips)
            {
                viewHolder.AssetImage.Visibility = ViewStates.Gone;
                viewHolder.Asset.Visibility = ViewStates.Gone;

                if (item.DriverId != null && item.DriverId > 0)
                {
                    viewHolder.DriverImage.Visibility = ViewStates.Visible;
                    viewHolder.Driver.Visibility = ViewStates.Visible;
                    viewHolder.Driver.Text = item.DriverName;
                }
                else

                {
                    viewHolder.DriverImage.Visibility = ViewStates.Gone;
                    viewHolder.Driver.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                viewHolder.DriverImage.Visibility = ViewStates.Gone;
                viewHolder.Driver.Visibility = ViewStates.Gone;

                if (_hasMultipleAssets)
                {
                    viewHolder.AssetImage.Visibility = ViewStates.Visible;
                    viewHolder.Asset.Visibility = ViewStates.Visible;

                    // Each row does a linear search of _assetList by id. A trip whose asset is not
                    // found is labelled "Unknown asset".
                    var asset = _assetList.FirstOrDefault(a => a.Id == item.AssetId);
                    viewHolder.Asset.Text = asset != null ? asset.Name : "Unknown asset";
                }
                else
                {
                    viewHolder.AssetImage.Visibility = ViewStates.Gone;
                    viewHolder.Asset.Visibility = ViewStates.Gone;
                }
            }

            viewHolder.Start.Text = item.StartLocation;
            viewHolder.End.Text = item.EndLocation;
            viewHolder.Designation.Text = item.IsBusiness ? "Business" : "Private";

            if (string.IsNullOrEmpty(item.Comment))
            {
                viewHolder.CommentImage.Visibility = ViewStates.Gone;
                viewHolder.Comment.Visibility = ViewStates.Gone;
            }
            else
            {
                viewHolder.CommentImage.Visibility = ViewStates.Visible;
                viewHolder.Comment.Visibility = ViewStates.Visible;
                viewHolder.Comment.Text = item.Comment;
            }

            // Stop time appears only on non-driver lists, and only when StopTimeSeconds has a
            // value.
            if (!_isDriverTrips && item.StopTimeSeconds != null)
            {
                viewHolder.StopDuration.Visibility = ViewStates.Visible;
                viewHolder.StopDuration.Text =
                    "Stopped for " + TimeSpanHumanizer.HumanizeTimespan(TimeSpan.FromSeconds(item.StopTimeSeconds.Value));
            }
            else
            {
                viewHolder.StopDuration.Visibility = ViewStates.Gone;
            }

            return view;
        }


        /// <summary>
        /// Reuses the header holder from a recycled view or inflates one. It shows the row's local
        /// day label, built the same way as the SortTripList keys, and that day's total distance.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder headerViewHolder;

            if (convertView == null)
            {
                headerViewHolder = new HeaderViewHolder();


                convertView = ((BaseActivity) _context).LayoutInflater
                    .Inflate(Resource.Layout.ListTripHeader, parent, false);
                headerViewHolder.Date = convertView.FindViewById<TextView>(Resource.Id.list_header_date);

                headerViewHolder.Distance = convertView.FindViewById<TextView>(Resource.Id.list_header_distance);
                headerViewHolder.DistanceImage =
                    convertView.FindViewById<ImageView>(Resource.Id.list_header_distance_img);

                convertView.Tag = headerViewHolder;
            }
            else
            {
                headerViewHolder = (HeaderViewHolder) convertView.Tag;
            }

            var date = _tripList[position].StartTimeUtc.ToLocalTime();

            headerViewHolder.Date.Text = string.Format("{0} {1} {2} {3}", date.DayOfWeek, date.Day,
                date.ToString("MMM", CultureInfo.InvariantCulture), date.Year);

            // Sums every trip in _tripList whose local short date matches this row's, counting
            // null distances as 0. For example, trips of 3000 m and 4500 m on one day show 7.5 km.
            // The whole list is scanned for each header bind.
            var distance = _tripList.Where(t => t.StartTimeUtc.ToLocalTime().ToShortDateString() ==
                                                date.ToShortDateString()).Sum(t => t.DistanceMeters ?? 0);
            if (_user.UseImperialDistance)
                headerViewHolder.Distance.Text =
                    string.Format(_numberFormat, _decimalValueSpecifier, distance * 0.00062137) + " mi";
            else
                headerViewHolder.Distance.Text =
                    string.Format(_numberFormat, _decimalValueSpecifier, distance * 0.001) + " km";
            // The distance icon is set visible on every bind.
            headerViewHolder.DistanceImage.Visibility = ViewStates.Visible;

            return convertView;
        }

        /// <summary>
        /// Rows started on the same local day hash the same date string, so they share a header id
        /// and sit under one header.
        /// </summary>
        public long GetHeaderId(int position)
        {
            return _tripList[position].StartTimeUtc.ToLocalTime().ToShortDateString().GetHashCode();
        }


        /// <summary>
        /// Out-of-range sections are clamped to the first or last section. With indices [0, 3, 7],
        /// section 5 gives 7 and -1 gives 0. With no sections, the result is 0.
        /// </summary>
        public int GetPositionForSection(int section)
        {
            if (_sectionIndices.Length == 0)
            {
                return 0;
            }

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
        /// Returns the last section starting at or before the position. With [0, 3, 7], position 4
        /// gives 1, position 0 gives 0 and position 9 gives 2. With no sections, or a negative
        /// position, it returns -1.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            for (var i = 0; i < _sectionIndices.Length; i++)
            {
                if (position < _sectionIndices[i])
                {
                    return i - 1;
                }
            }

            return _sectionIndices.Length - 1;
        }

        public Java.Lang.Object[] GetSections()
        {
            return _sectionDates;
        }

        /// <summary>
        /// Regroups first, then recomputes the multi-asset flag from the regrouped rows. An empty
        /// list keeps the previous flag value. NotifyDataSetChanged comes last so the list redraws
        /// from the finished state.
        /// </summary>
        public void Refresh(List<Trip> trips)
        {
            SortTripList(trips);

            if (_isDriverTrips && _tripList.Count > 0)
            {
                var initialAssetId = _tripList.ElementAt(0).AssetId;
                _hasMultipleAssets = !_tripList.TrueForAll(t => t.AssetId == initialAssetId);
            }

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Besides returning the trip at a position, this sets the trip's asset as TripProvider's
        /// target. When assets are loaded but none matches, it returns null and sets nothing. When
        /// the asset list is null, it returns the trip without setting a target.
        /// </summary>
        public Trip ElementAt(int position)
        {
            var selectedTrip = _tripList[position];

            if (_assetList != null)
            {
                var asset = _assetList.FirstOrDefault(a => a.Id == selectedTrip.AssetId);

                if (asset != null)
                {
                    TripProvider.SetTargetAsset(asset);
                }
                else
                {
                    return null;
                }
            }

            return selectedTrip;
        }

        /// <summary>
        /// Groups trips by a "DayOfWeek Day Mon Year" label built from local start time, with the
        /// month abbreviation taken from the invariant culture. The first occurrence of each label
        /// records its input index as a section start.
        /// </summary>
        private void SortTripList(IReadOnlyList<Trip> trips)
        {
            var differentDatesDictionary = new Dictionary<string, List<Trip>>();
            var sectionIndices = new List<int>();

            for (var i = 0; i < trips.Count; i++)
            {
                var date = trips[i].StartTimeUtc.ToLocalTime();
                var dateString = string.Format("{0} {1} {2} {3}", date.DayOfWeek, date.Day,
                    date.ToString("MMM", CultureInfo.InvariantCulture), date.Year);
                if (differentDatesDictionary.ContainsKey(dateString))
                {
                    differentDatesDictionary[dateString].Add(trips[i]);
                }
                else
                {
                    differentDatesDictionary.Add(dateString, new List<Trip> {trips[i]});
                    sectionIndices.Add(i);
                }
            }

            _sectionIndices = sectionIndices.ToArray();
            var orderedDates = differentDatesDictionary.Keys.ToArray();
            _sectionDates = Array.ConvertAll(orderedDates, k => (Java.Lang.Object) k);

            //for date keys sort the trips in the list by StartTimeUtc
            _tripList = new List<Trip>();
            // Within each day, trips are ordered newest first by StartTimeUtc. Groups are appended
            // one after another in key order, so each day's rows are contiguous in _tripList and
            // line up with _sectionDates.
            foreach (var key in orderedDates)
            {
                differentDatesDictionary[key] = differentDatesDictionary[key]
                    .OrderByDescending(t => t.StartTimeUtc)
                    .ToList();
                _tripList.AddRange(differentDatesDictionary[key]);
            }
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag. This saves repeating the
        /// FindViewById lookups when a row view is recycled.
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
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
        /// Stored in a header view's Tag for the same reason, holding the date, distance and
        /// distance-icon views.
        /// </summary>
        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView Date { get; set; }
            public TextView Distance { get; set; }
            public ImageView DistanceImage { get; set; }
        }
    }
}
