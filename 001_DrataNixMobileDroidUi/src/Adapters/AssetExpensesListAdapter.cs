/*
 * Binds a list of asset expenses to a sticky-header Android list, grouping rows under one header
 * per local calendar day and exposing those day groups as fast-scroll sections. GetView fills a
 * recycled row with time and amount, plus driver, odometer, project, department and comment lines
 * that are hidden when their data is missing or the organisation or user lacks the feature.
 * GetHeaderId and GetHeaderView key and label headers by local date, while Restore builds the
 * section start positions and labels that the ISectionIndexer methods read. Only Clear and Restore
 * set the section arrays, so one of them must run before the indexer is queried, and Refresh swaps
 * the list without rebuilding them.
 */
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Globalization;
using Java.Lang;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    /// <summary>
    /// Sections and sticky headers only merge neighbouring rows that fall on the same local day, so
    /// the list is expected to arrive ordered by date.
    /// </summary>
    internal class AssetExpensesListAdapter : BaseAdapter<AssetExpense>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;
        List<AssetExpense> _list;
        /// <summary>
        /// Start position in _list of each day group, in ascending order; it stays null until Clear
        /// or Restore assigns it.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// One local short-date label per entry of _sectionIndices, in the same order, handed out
        /// as the fast-scroll section objects.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;
        private readonly User _user;
        private readonly string _integerValueSpecifier;
        private readonly string _decimalValueSpecifier;
        private readonly NumberFormatInfo _numberFormat;
        private IOrganisationProvider _organisationProvider;
        private IUserProvider _userProvider;


        /// <summary>
        /// Both providers are resolved from the Unity container on first use and cached in their
        /// backing fields.
        /// </summary>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ??
            (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        public IUserProvider UserProvider => _userProvider ??
        (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public AssetExpensesListAdapter(BaseActivity context, List<AssetExpense> list, User user)
        {
            _context = context;
            _list = list;
            _user = user;
            // The invariant culture's NumberFormatInfo is read-only, so it is cloned before the
            // user's separators are set on it.
            _numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            _numberFormat.NumberGroupSeparator = _user.GroupSeparator.ToString();
            _numberFormat.NumberDecimalSeparator = _user.DecimalSeparator.ToString();
            // With group '.' and decimal ',' an amount of 1234.5 prints as "1.234,50".
            _decimalValueSpecifier = "{0:#,##0.00}";
            // Shows up to two decimals and drops trailing zeros, so 12345.6 prints as "12,345.6"
            // and 12345 as "12,345".
            _integerValueSpecifier = "{0:#,##0.##}";
        }

        public override int Count
        {
            get { return _list.Count; }
        }

        public override AssetExpense this[int index]
        {
            get { return _list[index]; }
        }

        /// <summary>
        /// The position doubles as the id, so ids shift whenever the list is replaced.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;

            // get our object for this position
            var assetExpense = this[position];

            // re-use an existing view, if one is available
            // otherwise create a new one
            if (convertView != null)
                holder = convertView.Tag as ItemViewHolder;

            // A recycled view whose tag is not an ItemViewHolder also lands here, and a fresh row
            // is inflated.
            if (holder == null)
            {
                holder = new ItemViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.AssetExpensesView, parent, false);
                holder.Time = convertView.FindViewById<TextView>(Resource.Id.txtTime);
                holder.Amount = convertView.FindViewById<TextView>(Resource.Id.txtAmount);
                holder.Type = convertView.FindViewById<TextView>(Resource.Id.txtType);
                holder.Odometer = convertView.FindViewById<TextView>(Resource.Id.txtOdometer);
                holder.Driver = convertView.FindViewById<TextView>(Resource.Id.txtDriver);
                holder.Project = convertView.FindViewById<TextView>(Resource.Id.txtProject);
                holder.Department = convertView.FindViewById<TextView>(Resource.Id.txtDepartment);
                holder.Comment = convertView.FindViewById<TextView>(Resource.Id.txtComment);
                holder.OdometerLayout = convertView.FindViewById<LinearLayout>(Resource.Id.layoutOdometer);
                holder.DriverLayout = convertView.FindViewById<LinearLayout>(Resource.Id.layoutDriver);
                holder.ProjectLayout = convertView.FindViewById<LinearLayout>(Resource.Id.layoutProject);
                holder.DepartmentLayout = convertView.FindViewById<LinearLayout>(Resource.Id.layoutDepartment);
                holder.CommentLayout = convertView.FindViewById<LinearLayout>(Resource.Id.layoutComment);
                // Storing the holder on the view lets later reuse skip every FindViewById lookup.
                convertView.Tag = holder;
            }

            // The time is shown in device-local time, matching the local-day grouping used for
            // headers.
            holder.Time.Text = assetExpense.DateUtc.ToLocalTime().ToString("HH:mm");
            holder.Amount.Text = string.Format(_numberFormat, _decimalValueSpecifier,
                assetExpense.Amount);
            holder.Type.Text = assetExpense.ExpenseTypeName;

            // Each optional line sets Visibility in both branches, because a recycled row keeps
            // whatever state its previous item left.
            if (OrganisationProvider.HasDriverIdFunctionality() && !string.IsNullOrWhiteSpace(assetExpense.DriverName))
            {
                holder.Driver.Text = assetExpense.DriverName;
                holder.DriverLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DriverLayout.Visibility = ViewStates.Gone;
            }

            // A null reading gives an empty string from Nullable.ToString, so the row is hidden
            // only when there is no reading; a reading of zero is still shown.
            if (assetExpense.OdometerMeters.ToString().Length > 0)
            {
                // The unit suffix follows the same UseImperialDistance flag that is passed to the
                // conversion.
                holder.Odometer.Text = string.Format(_numberFormat, _integerValueSpecifier,
                                           Units.ConvertFromMeters(assetExpense.OdometerMeters.GetValueOrDefault(), _user.UseImperialDistance)) +
                                       (_user.UseImperialDistance ? " mi" : " km");
                holder.OdometerLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.OdometerLayout.Visibility = ViewStates.Gone;
            }

            if (UserProvider.CanAccessProjects() && OrganisationProvider.HasProjectFunctionality() &&
                !string.IsNullOrWhiteSpace(assetExpense.ProjectName))
            {
                holder.Project.Text = assetExpense.ProjectName;
                holder.ProjectLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.ProjectLayout.Visibility = ViewStates.Gone;
            }

            if (UserProvider.CanAccessDepartments() && OrganisationProvider.HasDepartmentFunctionality() &&
                !string.IsNullOrWhiteSpace(assetExpense.DepartmentName))
            {
                holder.Department.Text = assetExpense.DepartmentName;
                holder.DepartmentLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DepartmentLayout.Visibility = ViewStates.Gone;
            }

            if (!string.IsNullOrWhiteSpace(assetExpense.Comment))
            {
                holder.Comment.Text = assetExpense.Comment;
                holder.CommentLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.CommentLayout.Visibility = ViewStates.Gone;
            }

            return convertView;
        }

        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;

            // The header holder is rebuilt only for a fresh view; a recycled header view is
            // assumed to carry a HeaderViewHolder tag.
            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.InspectionListHeader, parent, false);
                holder.Date = convertView.FindViewById<TextView>(Resource.Id.txtDate);
                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var date = _list[position].DateUtc.ToLocalTime();
            // Joins the English weekday name, the day number, the three-letter invariant month and
            // the year with single spaces.
            holder.Date.Text = string.Format("{0} {1} {2} {3}", date.DayOfWeek, date.Day,
                date.ToString("MMM", CultureInfo.InvariantCulture), date.Year);
            return convertView;
        }

        /// <summary>
        /// Rows whose local short-date strings are equal get the same id, which tells the list to
        /// keep them under one sticky header.
        /// </summary>
        public long GetHeaderId(int position)
        {
            //day and month
            return _list[position].DateUtc.ToLocalTime().ToShortDateString().GetHashCode();
        }

        public int GetPositionForSection(int section)
        {
            // With no sections, every section maps to the top of the list.
            if (_sectionIndices.Length == 0)
                return 0;

            // Out-of-range requests are clamped: with indices [0,3,7], section 5 becomes 2 and
            // returns 7, and section -1 returns 0.
            if (section >= _sectionIndices.Length)
                section = _sectionIndices.Length - 1;
            else if (section < 0)
                section = 0;

            return _sectionIndices[section];
        }

        public int GetSectionForPosition(int position)
        {
            // Returns the group before the first start past the position: with [0,3,7], position 5
            // stops at i=2 and returns 1, and position 8 falls through to return 2.
            for (var i = 0; i < _sectionIndices.Length; i++)
            {
                if (position < _sectionIndices[i])
                    return i - 1;
            }

            // With no sections this returns -1.
            return _sectionIndices.Length - 1;
        }

        public Java.Lang.Object[] GetSections()
        {
            return _sectionDates;
        }

        /// <summary>
        /// Resets the section arrays to empty rather than null, so the indexer can still be queried
        /// afterwards.
        /// </summary>
        public virtual void Clear()
        {
            _list = new List<AssetExpense>();
            _sectionIndices = new int[0];
            _sectionDates = new Java.Lang.Object[0];
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Section dates are read from _sectionIndices, so the indices must be rebuilt first.
        /// </summary>
        public virtual void Restore()
        {
            _sectionIndices = GetSectionIndices();
            _sectionDates = GetSectionDates();
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The section arrays still describe the previous list here; Restore rebuilds them for this
        /// one.
        /// </summary>
        public void Refresh(List<AssetExpense> list)
        {
            _list = list;
            NotifyDataSetChanged();
        }

        public AssetExpense ElementAt(int position)
        {
            return _list[position];
        }

        private int[] GetSectionIndices()
        {
            // An empty list yields no sections, which GetPositionForSection treats as position 0.
            if (_list.Count == 0)
                return new int[0];

            var sectionIndices = new List<int>();

            //days
            var lastDate = _list[0].DateUtc.ToLocalTime().ToShortDateString();

            // The first row always opens a section.
            sectionIndices.Add(0);

            // A new section starts wherever the local date changes: days A, A, B, B, B, C give [0,
            // 2, 5].
            for (var i = 1; i < _list.Count; i++)
            {
                var date = _list[i].DateUtc.ToLocalTime().ToShortDateString();

                if (date != lastDate)
                {
                    lastDate = date;
                    sectionIndices.Add(i);
                }
            }

            // The collected start positions are copied into an array of exactly their count.
            var sections = new int[sectionIndices.Count];

            for (var i = 0; i < sectionIndices.Count; i++)
                sections[i] = sectionIndices[i];

            return sections;
        }

        private Java.Lang.Object[] GetSectionDates()
        {
            // Each label is the local short date of the row that opens that section.
            var dates = new Java.Lang.Object[_sectionIndices.Length];

            for (var i = 0; i < _sectionIndices.Length; i++)
                dates[i] = _list[_sectionIndices[i]].DateUtc.ToLocalTime().ToShortDateString();

            return dates;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag, which holds only Java
        /// objects.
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

        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView Date { get; set; }
        }
    }
}
