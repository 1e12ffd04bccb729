/*
 * Binds a list of asset expenses to an Android list with sticky headers that group rows by the
 * local calendar day of each expense, and supplies a fast-scroll section index over the same days.
 * GetView fills each row from its expense and shows or hides the optional driver, odometer,
 * project, department and comment rows based on the data and on provider feature and permission
 * checks. GetHeaderId and GetHeaderView turn an item's local short date into a header, so adjacent
 * items of one day share it. The section arrays start unset and are built only by Restore from the
 * current list, or emptied by Clear, so one of the two must run before the indexer methods are
 * called; Refresh swaps the list without rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    class AssetExpensesListAdapter : BaseAdapter<AssetExpense>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;
        private List<AssetExpense> _list;
        /// <summary>
        /// Start index in _list of each day group, ascending; null until Restore or Clear runs.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Short-date label of each section, boxed for the Android section indexer; same length and
        /// order as _sectionIndices.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;
        private readonly User _user;
        /// <summary>
        /// Format strings built from the user's separators and applied with the invariant culture.
        /// </summary>
        private readonly string _integerValueSpecifier;
        private readonly string _decimalValueSpecifier;

        private IOrganisationProvider _organisationProvider;
        private IUserProvider _userProvider;

        /// <summary>
        /// Both providers are resolved from the Unity container on first access and then cached.
        /// </summary>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        public AssetExpensesListAdapter(BaseActivity context, List<AssetExpense> list, User user)
        {
            _context = context;
            _list = list;
            _user = user;
            // With a group separator of "," and a decimal separator of ".", this yields
            // {0:#,##0.00}, so an amount of 1234.5 formats as 1,234.50.
            _decimalValueSpecifier = "{0:#" + _user.GroupSeparator + "##0" + _user.DecimalSeparator + "00}";
            // Same pattern without decimals, used for the odometer: 15000 formats as 15,000 with a
            // "," separator.
            _integerValueSpecifier = "{0:#" + _user.GroupSeparator + "##0}";
        }

        public override int Count => _list.Count;

        public override AssetExpense this[int index] => _list[index];

        public override long GetItemId(int position)
        {
            // The row position serves as the id.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var view = convertView;
            var item = this[position];

            // A recycled row carries its holder in Tag; if the Tag is missing or of another type,
            // a fresh row is inflated instead.
            if (view != null)
                holder = view.Tag as ItemViewHolder;

            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.LayoutListViewAssetExpenses, parent, false);
                holder.Time = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_time);
                holder.Amount = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_amount);
                holder.Type = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_type);
                holder.Odometer = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_odometer);
                holder.Driver = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_driver);
                holder.Project = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_project);
                holder.Department = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_department);
                holder.Comment = view.FindViewById<TextView>(Resource.Id.listitem_assetexpense_comment);
                holder.OdometerLayout = view.FindViewById<LinearLayout>(Resource.Id.listitem_assetexpense_odometer_layout);
                holder.DriverLayout = view.FindViewById<LinearLayout>(Resource.Id.listitem_assetexpense_driver_layout);
                holder.ProjectLayout = view.FindViewById<LinearLayout>(Resource.Id.listitem_assetexpense_project_layout);
                holder.DepartmentLayout = view.FindViewById<LinearLayout>(Resource.Id.listitem_assetexpense_department_layout);
                holder.CommentLayout = view.FindViewById<LinearLayout>(Resource.Id.listitem_assetexpense_comment_layout);

                view.Tag = holder;
            }

            // Time of day in the device's local zone, 24-hour clock.
            holder.Time.Text = item.DateUtc.ToLocalTime().ToString("HH:mm");
            holder.Amount.Text = string.Format(CultureInfo.InvariantCulture, _decimalValueSpecifier, item.Amount);
            holder.Type.Text = item.ExpenseTypeName;

            // Each optional row is set either Visible or Gone on every bind, so a recycled view
            // never keeps the previous item's visibility.
            if (OrganisationProvider.HasDriverIdFunctionality() && !string.IsNullOrWhiteSpace(item.DriverName))
            {
                holder.Driver.Text = item.DriverName;
                holder.DriverLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DriverLayout.Visibility = ViewStates.Gone;
            }

            // OdometerMeters is nullable and a null value formats to an empty string, so this
            // hides the odometer row only when there is no reading.
            if (item.OdometerMeters.ToString().Length > 0)
            {
                // Meters are divided by 1000 to give kilometres, then converted to miles for
                // imperial users; 15000 m shows as "15 km".
                var distance = _user.UseImperialDistance ? UnitConverters.KilometersToMiles(item.OdometerMeters.GetValueOrDefault() / 1000) : item.OdometerMeters.GetValueOrDefault() / 1000;
                holder.Odometer.Text = string.Format(CultureInfo.InvariantCulture, _integerValueSpecifier, distance) + (_user.UseImperialDistance ? " mi" : " km");
                holder.OdometerLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.OdometerLayout.Visibility = ViewStates.Gone;
            }

            // Project and department rows need both the user's permission and the organisation
            // feature, plus a non-blank name.
            if (UserProvider.CanAccessProjects() && OrganisationProvider.HasProjectFunctionality() && !string.IsNullOrWhiteSpace(item.ProjectName))
            {
                holder.Project.Text = item.ProjectName;
                holder.ProjectLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.ProjectLayout.Visibility = ViewStates.Gone;
            }

            if (UserProvider.CanAccessDepartments() && OrganisationProvider.HasDepartmentFunctionality() && !string.IsNullOrWhiteSpace(item.DepartmentName))
            {
                holder.Department.Text = item.DepartmentName;
                holder.DepartmentLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DepartmentLayout.Visibility = ViewStates.Gone;
            }

            if (!string.IsNullOrWhiteSpace(item.Comment))
            {
                holder.Comment.Text = item.Comment;
                holder.CommentLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.CommentLayout.Visibility = ViewStates.Gone;
            }

            return view;
        }

        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;

            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                // Reuses the trips header layout; the distance and duration parts are made
                // Invisible, which keeps their space in the layout.
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.LayoutListViewHeaderTrips, parent, false);
                holder.Date = convertView.FindViewById<TextView>(Resource.Id.header_trips_date);
                holder.Distance = convertView.FindViewById<TextView>(Resource.Id.header_trips_distance);
                holder.Distance.Visibility = ViewStates.Invisible;
                holder.DurationLayout = convertView.FindViewById<RelativeLayout>(Resource.Id.header_trips_duration_layout);
                holder.DurationLayout.Visibility = ViewStates.Invisible;

                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var headerItem = _list[position].DateUtc.ToLocalTime();
            // Day name from the DayOfWeek enum name, day number, three-letter month in the
            // invariant culture, then the year.
            holder.Date.Text = $"{headerItem.DayOfWeek} {headerItem.Day} {headerItem.ToString("MMM", CultureInfo.InvariantCulture)} {headerItem.Year}";

            return convertView;
        }

        public long GetHeaderId(int position)
        {
            // Items on the same local day produce the same short-date string and so the same
            // header id.
            return _list[position].DateUtc.ToLocalTime().ToShortDateString().GetHashCode();
        }

        public int GetPositionForSection(int section)
        {
            // An empty index (after Clear) maps every section to position 0; other section numbers
            // are clamped: with indices [0, 3, 7], section 5 returns 7 and section -1 returns 0.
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

        public int GetSectionForPosition(int position)
        {
            // Finds the first section that starts after position and returns the one before it:
            // with [0, 3, 7], position 5 stops at 7 and returns 1, while position 9 falls through
            // and returns 2. A negative position, or an empty index, returns -1.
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

        public virtual void Clear()
        {
            // Resets the list and both section arrays to empty, so the indexer methods stay usable
            // with no data.
            _list = new List<AssetExpense>();
            _sectionIndices = new int[0];
            _sectionDates = new Java.Lang.Object[0];
            NotifyDataSetChanged();
        }

        public virtual void Restore()
        {
            // Indices must be built before dates, because GetSectionDates reads _sectionIndices.
            _sectionIndices = GetSectionIndices();
            _sectionDates = GetSectionDates();
            NotifyDataSetChanged();
        }

        public void Refresh(List<AssetExpense> list)
        {
            // Only the list is replaced; the section arrays keep describing the previous list
            // until Restore runs.
            _list = list;
            NotifyDataSetChanged();
        }

        public AssetExpense ElementAt(int position)
        {
            return _list[position];
        }

        private int[] GetSectionIndices()
        {
            var sectionIndices = new List<int>();
            // Reads _list[0], so the list must hold at least one item. One pass records each index
            // where the local short date differs from the one before: days D1, D1, D2, D2, D2, D3
            // give [0, 2, 5].
            var lastDate = _list[0].DateUtc.ToLocalTime().ToShortDateString();
            sectionIndices.Add(0);
            for (var i = 1; i < _list.Count; i++)
            {
                if (_list[i].DateUtc.ToLocalTime().ToShortDateString() != lastDate)
                {
                    lastDate = _list[i].DateUtc.ToLocalTime().ToShortDateString();
                    sectionIndices.Add(i);
                }
            }

            var sections = new int[sectionIndices.Count];
            for (var i = 0; i < sectionIndices.Count; i++)
            {
                sections[i] = sectionIndices[i];
            }

            return sections;
        }

        private Java.Lang.Object[] GetSectionDates()
        {
            var sectionsDates = new Java.Lang.Object[_sectionIndices.Length];
            for (var i = 0; i < _sectionIndices.Length; i++)
            {
                // Each section is labelled with the short date of its first item.
                sectionsDates[i] = _list[_sectionIndices[i]].DateUtc.ToLocalTime().ToShortDateString();
            }

            return sectionsDates;
        }

        /// <summary>
        /// Caches a row's child views so rebinding a recycled row skips the FindViewById lookups.
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
        {
            public TextView Time { get; set; }

            public TextView Amount { get; set; }

            public TextView Type { get; set; }

            public TextView Odometer { get; set; }

            public TextView Driver { get; set; }

            public TextView Project { get; set; }

            public TextView Department { get; set; }

            public TextView Comment { get; set; }

            public LinearLayout OdometerLayout { get; set; }

            public LinearLayout DriverLayout { get; set; }

            public LinearLayout ProjectLayout { get; set; }

            public LinearLayout DepartmentLayout { get; set; }

            public LinearLayout CommentLayout { get; set; }
        }

        /// <summary>
        /// Caches the header's child views; Distance and DurationLayout are kept only to hide them.
        /// </summary>
        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView Date { get; set; }

            public TextView Distance { get; set; }

            public RelativeLayout DurationLayout { get; set; }
        }
    }
}
