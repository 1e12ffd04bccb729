/*
 * Turns a list of trips into the rows and date headers of a sticky-header Android list, with a
 * fast-scroll section index. The constructor and Refresh both pass trips through SortTripList. It
 * groups trips by local start day, orders each day newest first, and fills the flat list and
 * section arrays that every other member reads. GetView fills one row per trip; GetHeaderView
 * totals distance and duration for that trip's day. Providers come lazily from the Unity container
 * and are cached. ElementAt also tells the trip provider which asset the chosen trip belongs to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using StickyListHeaders;
using Unity;
using Xamarin.Essentials;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using TripModel = DrataNix.Api.Model.v3.Trip;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    /// <summary>
    /// List adapter for trips that also serves the sticky headers, and whose section methods are
    /// used for fast scrolling.
    /// </summary>
    internal class TripsListAdapter : BaseAdapter<TripModel>, IStickyListHeadersAdapter
    {
        private readonly BaseActivity _context;
        private List<TripModel> _tripList;
        private readonly List<Asset> _assetList;
        /// <summary>
        /// Start positions of each day group, in the order SortTripList found them; read by the
        /// section-index methods.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Day labels for the section index, one per entry in _sectionIndices, wrapped as Java
        /// objects for GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;
        private readonly bool _isDriverTrips;
        private readonly bool _useImperial;
        /// <summary>
        /// True when driver trips span more than one asset; only then does each row show its asset
        /// name.
        /// </summary>
        private bool _hasMultipleAssets;
        private readonly User _user;
        /// <summary>
        /// Grouped number with up to two decimals, formatted with the user's NumberFormatInfo, e.g.
        /// 1234.567 becomes "1,234.57" when the group separator is a comma.
        /// </summary>
        private readonly string _decimalValueSpecifier;
        private readonly NumberFormatInfo _numberFormat;
        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;
        private IPlatformUi _platformUi;

		/// <summary>
		/// Each of these resolves its service from the container on first use and then reuses the
		/// cached instance.
		/// </summary>
		protected ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());
		protected IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
        public IPlatformUi PlatformUi =>
            _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        /// isDriverTrips switches rows between showing the asset and showing the driver and stop
        /// time.
        /// </summary>
        public TripsListAdapter(BaseActivity context, List<TripModel> trips, bool isDriverTrips)
        {
            _context = context;
            _isDriverTrips = isDriverTrips;

            // The constructor reads the authenticated user with no null check, so a signed-in user
            // must exist by this point.
            _user = UserProvider.GetAuthenticatedUser();
            _numberFormat = _user.NumberFormatInfo;
            _decimalValueSpecifier = "{0:#,##0.##}";

            _useImperial = UserProvider.GetAuthenticatedUser()?.UseImperialDistance ?? false;

            // Any AssetId that differs from the first trip's means several assets, e.g. ids 4, 4,
            // 9 give true; empty lists leave it false.
            if (_isDriverTrips && trips.Count > 0)
            {
                var initialAssetId = trips.ElementAt(0).AssetId;
                _hasMultipleAssets = !trips.TrueForAll(t => t.AssetId == initialAssetId);
            }

            var assetProvider = Infrastructure.Unity.Container.Resolve<IAssetProvider>();

            try
            {
                // If loading throws, _assetList stays null; ElementAt checks for that.
                _assetList = assetProvider.LoadAll(false);
            }
            catch (System.Exception exception)
            {
                // The callback runs when the user dismisses the message, and signs the user out;
                // meanwhile the adapter is left with an empty, fully sorted list so Count and the
                // section methods still work.
                PlatformUi.ShowInformation(this, "Please login to re-authenticate", "Error While Loading Assets", () =>
                {
                    _context.LogExceptionAndSignOut(exception);
                });

                SortTripList(new List<TripModel>());
                return;
            }

            SortTripList(trips);
        }

        #region BaseAdapter plumbing

        /// <summary>
        /// Count and the indexer read the sorted, day-grouped list, not the list passed in.
        /// </summary>
        public override int Count => _tripList.Count;

        public override TripModel this[int index] => _tripList[index];

        public override long GetItemId(int position) => position;

        /// <summary>
        /// Recycles row views through a holder kept in the view's Tag, so the child-view lookups
        /// run only when a new row is inflated.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder viewHolder = null;
            var view = convertView;
            TripModel item = this[position];
            // A recycled view whose Tag is not an ItemViewHolder is treated as absent, and a fresh
            // row is inflated.
            if (view != null) viewHolder = view.Tag as ItemViewHolder;

            if (viewHolder == null)
            {
                viewHolder = new ItemViewHolder();

                view = _context.LayoutInflater.Inflate(Resource.Layout.ListItemTrip, parent, false);

                viewHolder.StartTime = view.FindViewById<TextView>(Resource.Id.startDate);
                viewHolder.EndTime = view.FindViewById<TextView>(Resource.Id.tripEndTime);

                viewHolder.Duration = view.FindViewById<TextView>(Resource.Id.tripDuration);
                viewHolder.Distance = view.FindViewById<TextView>(Resource.Id.tripDistance);

                viewHolder.AssetImage = view.FindViewById<ImageView>(Resource.Id.trip_assetImage);
                viewHolder.Asset = view.FindViewById<TextView>(Resource.Id.assetValue);

                viewHolder.Start = view.FindViewById<TextView>(Resource.Id.startValue);
                viewHolder.End = view.FindViewById<TextView>(Resource.Id.endValue);

                viewHolder.Designation = view.FindViewById<TextView>(Resource.Id.designationValue);

                viewHolder.CommentImage = view.FindViewById<ImageView>(Resource.Id.trip_commentImage);
                viewHolder.Comment = view.FindViewById<TextView>(Resource.Id.commentValue);

                viewHolder.DriverImage = view.FindViewById<ImageView>(Resource.Id.trip_driverImage);
                viewHolder.Driver = view.FindViewById<TextView>(Resource.Id.driverValue);

                viewHolder.StopDuration = view.FindViewById<TextView>(Resource.Id.StopDurationValue);

                viewHolder.MaxSpeedImage = view.FindViewById<ImageView>(Resource.Id.trip_maxSpeedImage);
                viewHolder.MaxSpeed = view.FindViewById<TextView>(Resource.Id.maxSpeedValue);


                // ItemViewHolder derives from Java.Lang.Object because View.Tag holds a Java
                // object.
                view.Tag = viewHolder;
            }

            viewHolder.StartTime.Text = item.StartTimeUtc.ToLocalTime().ToString("HH:mm");

            // An actual end time wins; without it, end and duration are derived from
            // DurationSeconds, e.g. a local 09:15 start plus 1800 seconds shows "09:45" and a
            // 30-minute duration.
            if (item.EndTimeUtc != null)
            {
                viewHolder.EndTime.Text = item.EndTimeUtc?.ToLocalTime().ToString("HH:mm");

                viewHolder.Duration.Text = (item.EndTimeUtc.Value - item.StartTimeUtc).HumanizeTimespan();
            }
            else if (item.DurationSeconds != null)
            {
                viewHolder.EndTime.Text = item.StartTimeUtc
                    .ToLocalTime()
                    .AddSeconds(item.DurationSeconds.Value)
                    .ToString("HH:mm");
                viewHolder.Duration.Text = TimeSpan.FromSeconds(item.DurationSeconds.Value).HumanizeTimespan();
            }

            // Distance arrives in meters and defaults to 0 when absent; the metric branch divides
            // by 1000.0, e.g. 1500 meters gives 1.5 and shows "1.5 km".
            var tripDistance = _user.UseImperialDistance
                ? UnitConverters.KilometersToMiles(item.DistanceMeters ?? 0) / 1000
                : (item.DistanceMeters ?? 0) / 1000.0;

            string tripDistanceUnits = _user.UseImperialDistance ? " mi" : " km"; 

            viewHolder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, tripDistance) + tripDistanceUnits;

            // Asset trips show the driver when a driver id is set; driver trips show the asset
            // instead.
            if (!_isDriverTrips)
            {
                viewHolder.AssetImage.Visibility = ViewStates.Gone;
                viewHolder.Asset.Visibility = ViewStates.Gone;

                if (item.DriverId > 0)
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

                    // A trip whose asset is not in the loaded list shows "Unknown asset" rather
                    // than leaving stale text from a recycled row.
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

            // Zero or negative speed hides the field; otherwise it is rounded to a whole number in
            // invariant culture, e.g. 87.6 km/h shows "88 km/h max".
            if (item.MaxSpeedKmH > 0)
            {
                double maxSpeed = _useImperial ? UnitConverters.KilometersToMiles(item.MaxSpeedKmH) : item.MaxSpeedKmH;
                string maxSpeedUnits = _useImperial ? "mph" : "km/h";

                viewHolder.MaxSpeed.Text = string.Format(CultureInfo.InvariantCulture, "{0:0}", maxSpeed) + " " + maxSpeedUnits + " max";
                viewHolder.MaxSpeed.Visibility = ViewStates.Visible;
                viewHolder.MaxSpeedImage.Visibility = ViewStates.Visible;
            }
            else
            {
                viewHolder.MaxSpeed.Visibility = ViewStates.Gone;
                viewHolder.MaxSpeedImage.Visibility = ViewStates.Gone;
            }

            // Stop time is shown only on asset trips, and only when the trip carries a value.
            if (!_isDriverTrips && item.StopTimeSeconds != null)
            {
                viewHolder.StopDuration.Visibility = ViewStates.Visible;
                viewHolder.StopDuration.Text = "Stopped for " +
                                               TimeSpan.FromSeconds((double)item.StopTimeSeconds).HumanizeTimespan();
            }
            else
            {
                viewHolder.StopDuration.Visibility = ViewStates.Gone;
            }

            return view;
        }

        #endregion

        #region StickyListHeaders plumbing

        /// <summary>
        /// Header views hold a HeaderViewHolder in their Tag; a recycled header reuses that holder
        /// and all fields are rewritten.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder headerViewHolder;
            if (convertView == null)
            {
                headerViewHolder = new HeaderViewHolder();

                convertView = _context.LayoutInflater.Inflate(Resource.Layout.ListItemTripHeader, parent, false);

                headerViewHolder.Date = convertView.FindViewById<TextView>(Resource.Id.header_tripDay);

                headerViewHolder.Distance = convertView.FindViewById<TextView>(Resource.Id.header_tripDailyDistance);
                headerViewHolder.DistanceImage = convertView.FindViewById<ImageView>(Resource.Id.header_distance);

                headerViewHolder.DailyDuration = convertView.FindViewById<TextView>(Resource.Id.headerDailyDuration);
                headerViewHolder.DailyDurationImage = convertView.FindViewById<ImageView>(Resource.Id.header_duration);

                convertView.Tag = headerViewHolder;
            }
            else
            {
                headerViewHolder = (HeaderViewHolder)convertView.Tag;
            }

            // The label uses invariant short day and month names, so it reads in English whatever
            // the device locale.
            var date = _tripList[position].StartTimeUtc.ToLocalTime();
            headerViewHolder.Date.Text =
                $"{date.ToString("ddd", CultureInfo.InvariantCulture)} {date.Day} {date.ToString("MMM", CultureInfo.InvariantCulture)} {date.Year}";

            // Collects every trip whose local start falls on the same calendar day as this row;
            // the comparison is on short date strings, so it follows the current culture's date
            // format.
            var dayTrips = _tripList.Where(t => t.StartTimeUtc.ToLocalTime().ToShortDateString() == date.ToShortDateString());

            var distanceMeters = dayTrips.Sum(t => t.DistanceMeters ?? 0);

            // The metric result is the day's meters divided by 1000; for imperial that kilometer
            // figure is passed to KilometersToMiles.
            var distance = _user.UseImperialDistance
                ? UnitConverters.KilometersToMiles(distanceMeters / 1000.0)
                : distanceMeters / 1000.0;

            string tripDistanceUnits = _user.UseImperialDistance ? " mi" : " km"; 

            headerViewHolder.Distance.Text = string.Format(_numberFormat, _decimalValueSpecifier, distance) + tripDistanceUnits;

            headerViewHolder.DistanceImage.Visibility = ViewStates.Visible;

            // Daily duration sums only DurationSeconds, so a trip that has just an end time adds
            // nothing here.
            var durationSeconds = dayTrips.Sum(t => t.DurationSeconds ?? 0);

            var duration = TimeSpan.FromSeconds(durationSeconds).HumanizeTimespan(true, true);

            headerViewHolder.DailyDuration.Text = duration;

            headerViewHolder.DailyDurationImage.Visibility = ViewStates.Visible;

            return convertView;
        }

        /// <summary>
        /// Rows on the same local day give the same id, and the header library draws one header per
        /// run of equal ids; this works because SortTripList keeps each day's trips together.
        /// </summary>
        public long GetHeaderId(int position)
        {
            var date = _tripList[position].StartTimeUtc.ToLocalTime();
            return date.ToShortDateString().GetHashCode();
        }

        #endregion

        #region ISectionIndexer implementation

        /// <summary>
        /// An empty index maps to position 0; out-of-range sections are clamped to the first or
        /// last group.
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
        /// Returns the group before the first start past the position, e.g. starts 0, 3, 7 and
        /// position 5 give section 1; positions at or past the last start give the last section.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            for (int index = 0; index < _sectionIndices.Length; index++)
            {
                if (position < _sectionIndices[index])
                {
                    return index - 1;
                }
            }

            return _sectionIndices.Length - 1;
        }

        /// <summary>
        /// Labels use the full weekday name built in SortTripList, not the short form shown in
        /// headers.
        /// </summary>
        public Java.Lang.Object[] GetSections()
        {
            return _sectionDates;
        }

        #endregion

        /// <summary>
        /// Rebuilds the grouped list first so the asset check runs on the new data; an empty list
        /// keeps the previous _hasMultipleAssets value.
        /// </summary>
        public void Refresh(List<TripModel> trips)
        {
            SortTripList(trips);

            // NotifyDataSetChanged must come after both updates, because it makes the list redraw
            // rows and headers from these fields.
            if (_isDriverTrips && _tripList.Count > 0)
            {
                var initialAssetId = _tripList.ElementAt(0).AssetId;
                _hasMultipleAssets = !_tripList.TrueForAll(t => t.AssetId == initialAssetId);
            }

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Looking up a trip also sets its asset as the trip provider's target, so the caller
        /// should use this instead of the indexer when a trip is selected.
        /// </summary>
        public TripModel ElementAt(int position)
        {
            var selectedTrip = _tripList[position];

            // If assets failed to load, the trip is returned without setting a target asset.
            if (_assetList != null)
            {
                var asset = _assetList.FirstOrDefault(a => a.Id == selectedTrip.AssetId);

                if (asset != null)
                {
                    TripProvider.SetTargetAsset(asset);
                }
                else
                {
                    // A trip whose asset is not among the loaded assets yields null instead of a
                    // trip, and the caller must handle that.
                    return null;
                }
            }

            return selectedTrip;
        }

        /// <summary>
        /// Buckets trips by local start day, then rebuilds _tripList one day at a time with each
        /// day ordered by descending start time.
        /// </summary>
        private void SortTripList(IReadOnlyList<TripModel> trips)
        {
            var initial = new Dictionary<string, List<TripModel>>();
            var indices = new List<int>();

            for (int i = 0; i < trips.Count; i++)
            {
                var date = trips[i].StartTimeUtc.ToLocalTime();

                // The key holds weekday, day, invariant month abbreviation and year, so it is
                // unique per calendar day and doubles as the section label.
                string tripDate = $"{date.DayOfWeek} {date.Day} {date.ToString("MMM", CultureInfo.InvariantCulture)} {date.Year}";

                if (initial.ContainsKey(tripDate))
                {
                    initial[tripDate].Add(trips[i]);
                }
                else
                {
                    initial.Add(tripDate, new List<TripModel> { trips[i] });

                    // Records the position in the incoming list where each new day is first seen;
                    // later trips of that day only join the existing bucket.
                    indices.Add(i);
                }
            }

            _sectionIndices = indices.ToArray();

            // Days are emitted in the dictionary's key enumeration order, and _sectionDates uses
            // the same order as _tripList.
            var keys = initial.Keys.ToArray();

            _sectionDates = System.Array.ConvertAll(keys, input => (Java.Lang.Object)input);

            _tripList = new List<TripModel>();

            foreach (var key in keys)
            {
                // Sorting happens per day, so the day order from the keys stays fixed while trips
                // inside each day run newest first.
                initial[key] = initial[key].OrderByDescending(t => t.StartTimeUtc).ToList();

                _tripList.AddRange(initial[key]);
            }
        }

        /// <summary>
        /// Caches the child views of one trip row so GetView need not search the layout again for a
        /// recycled row.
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

            public ImageView MaxSpeedImage { get; set; }
            public TextView MaxSpeed { get; set; }
        }

        /// <summary>
        /// Caches the child views of one day header for reuse by GetHeaderView.
        /// </summary>
        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView Date { get; set; }
            public TextView Distance { get; set; }
            public ImageView DistanceImage { get; set; }
            public TextView DailyDuration { get; set; }
            public ImageView DailyDurationImage { get; set; }
        }
    }
}
