/*
 * Binds a list of asset expenses to a sticky-header Android list with one header per calendar day.
 * GetView fills a recycled or newly inflated row through a cached holder. It formats the amount
 * and odometer with the user's number format, and shows the driver, project, department and
 * comment lines only when the providers allow them and the value is present. Header text and
 * header ids come from each item's local date. The section arrays used for section lookups are
 * built separately by Restore, so Restore must run after Refresh whenever sections matter.
 */
using System;
using System.Collections.Generic;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using StickyListHeaders;
using Android.Views;
using Android.Widget;
using DrataNix.Mobile.Core.Model;
using DrataNix.Api.Model.v3;
using System.Globalization;
using DrataNix.Mobile.Core.Providers.Interface;
using Unity;
using Xamarin.Essentials;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    /// <summary>
    /// The section builder only starts a new section when neighbouring items differ, so the list is
    /// expected to arrive already ordered by date.
    /// </summary>
    internal class AssetExpensesListAdapter : BaseAdapter<AssetExpense>, IStickyListHeadersAdapter
    {
        /// <summary>
        /// Supplies the LayoutInflater used for both row and header layouts.
        /// </summary>
        private readonly BaseActivity _context;

        /// <summary>
        /// The caller's list reference is held as given, and Refresh and Clear replace it.
        /// </summary>
        private List<AssetExpense> _list;
        /// <summary>
        /// Start position of each date run in _list. It stays null until Restore or Clear runs, so
        /// GetPositionForSection and GetSectionForPosition need one of those first.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// One Java string per section, parallel to _sectionIndices and handed out by GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionDates;

        private readonly User _user;
        /// <summary>
        /// Both patterns are applied with _numberFormat, so separators follow the user's settings:
        /// the integer pattern groups thousands with no decimals, and the decimal pattern always
        /// shows two places, e.g. 1234.5 becomes "1,234.50" with comma grouping.
        /// </summary>
        private readonly string _integerValueSpecifier;
        private readonly string _decimalValueSpecifier;
        private readonly NumberFormatInfo _numberFormat;

        private IOrganisationProvider _organisationProvider;

        /// <summary>
        /// Resolved from the Unity container on first use and then cached, since GetView consults
        /// it for every row.
        /// </summary>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        private IUserProvider _userProvider;

        /// <summary>
        /// Resolved lazily the same way and used for the project and department permission checks.
        /// </summary>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public AssetExpensesListAdapter(BaseActivity context, List<AssetExpense> list,
            User user)
        {
            _context = context;
            _list = list;
            _user = user;
            // The user is dereferenced here, so it must not be null.
            _numberFormat = _user.NumberFormatInfo;
            _decimalValueSpecifier = "{0:#,##0.00}";
            _integerValueSpecifier = "{0:#,##0}";
        }

        public override int Count => _list.Count;

        public override AssetExpense this[int index] => _list[index];

        /// <summary>
        /// The id is only the position, so ids do not follow an item after Refresh reorders the
        /// list.
        /// </summary>
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var view = convertView;

            var item = _list[position];

            // A recycled view is reused only when its Tag holds an ItemViewHolder. Otherwise a
            // fresh row is inflated against the parent without attaching it, so its layout params
            // apply.
            if (view != null)
                holder = view.Tag as ItemViewHolder;
            if (holder == null)
            {
                holder = new ItemViewHolder();

                view = _context.LayoutInflater.Inflate(Resource.Layout.expenses__item, parent, false);

                holder.Time = view.FindViewById<TextView>(Resource.Id.expenseItem__time__TextView);
                holder.Amount = view.FindViewById<TextView>(Resource.Id.expenseItem__amount__TextView);
                holder.Type = view.FindViewById<TextView>(Resource.Id.expenseItem__type__TextView);
                holder.Odometer = view.FindViewById<TextView>(Resource.Id.expenseItem__odometer__TextView);
                holder.Project = view.FindViewById<TextView>(Resource.Id.expenseItem__project__TextView);
                holder.Comment = view.FindViewById<TextView>(Resource.Id.expenseItem__comment__TextView);
                holder.OdometerLayout = view.FindViewById<LinearLayout>(Resource.Id.expenseItem__odometerLayout);
                holder.ProjectLayout = view.FindViewById<LinearLayout>(Resource.Id.expenseItem__projectLayout);
                holder.CommentLayout = view.FindViewById<LinearLayout>(Resource.Id.expenseItem__commentLayout);
                holder.DriverLayout = view.FindViewById<LinearLayout>(Resource.Id.expenseItem__driverLayout);
                holder.Driver = view.FindViewById<TextView>(Resource.Id.expenseItem__driver__TextView);
                holder.DepartmentLayout = view.FindViewById<LinearLayout>(Resource.Id.expenseItem__departmentLayout);
                holder.Department = view.FindViewById<TextView>(Resource.Id.expenseItem__department__TextView);

                view.Tag = holder;
            }

            // Shows the device-local time on a 24-hour clock.
            holder.Time.Text = item.DateUtc.ToLocalTime().ToString("HH:mm");
            holder.Amount.Text = string.Format(_numberFormat, _decimalValueSpecifier, item.Amount);
            holder.Type.Text = item.ExpenseTypeName;

            // Every optional line is set to either Visible or Gone, so a recycled row never keeps
            // the previous item's visibility.
            if (OrganisationProvider.HasDriverIdFunctionality() && !string.IsNullOrWhiteSpace(item.DriverName))
            {
                holder.Driver.Text = item.DriverName;
                holder.DriverLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.DriverLayout.Visibility = ViewStates.Gone;
            }

            // A Nullable with no value prints as an empty string, so a missing odometer hides the
            // line, while a reading of 0 still shows "0 km".
            if (item.OdometerMeters.ToString().Length > 0)
            {
                // Meters are divided by 1000 to get kilometers and converted to miles for imperial
                // users. For example, 12,345,000 meters shows as "12,345 km" for a metric user.
                double odometer = _user.UseImperialDistance ? UnitConverters.KilometersToMiles(item.OdometerMeters.GetValueOrDefault() / 1000) : item.OdometerMeters.GetValueOrDefault() / 1000;
                holder.Odometer.Text = string.Format(_numberFormat, _integerValueSpecifier, odometer)
                    + (_user.UseImperialDistance ? " mi" : " km");
                holder.OdometerLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.OdometerLayout.Visibility = ViewStates.Gone;
            }

            // The project line needs all three: user permission, the organisation feature and a
            // non-blank name. The department check below follows the same rule.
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
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.activityHours_header, parent, false);

                holder.Date = convertView.FindViewById<TextView>(Resource.Id.activityHoursHeader__date__TextView);
                holder.Distance = convertView.FindViewById<TextView>(Resource.Id.activityHoursHeader__distance__TextView);
                // Distance and duration are hidden with Invisible, which keeps their space, and
                // only when the header is first inflated. Nothing else here changes them, so
                // recycled headers keep that state.
                holder.Distance.Visibility = ViewStates.Invisible;
                holder.DurationLayout = convertView.FindViewById<RelativeLayout>(Resource.Id.activityHoursHeader__durationLayout);
                holder.DurationLayout.Visibility = ViewStates.Invisible;

                convertView.Tag = holder;
            }
            else
            {
                // A recycled header is cast directly, so it must carry the HeaderViewHolder set
                // above.
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var dateUtc = _list[position].DateUtc.ToLocalTime();

            // Builds the header text from the weekday enum name, the day number, the invariant
            // abbreviated month and the year, in local time.
            holder.Date.Text = $"{dateUtc.DayOfWeek} {dateUtc.Day} {dateUtc.ToString("MMM", CultureInfo.InvariantCulture)} {dateUtc.Year}";

            return convertView;
        }

        public long GetHeaderId(int position)
        {
            // Items whose local short date strings match get the same id and so share one header.
            var sortName = _list[position].DateUtc.ToLocalTime().ToShortDateString();

            return sortName.GetHashCode();
        }

        /// <summary>
        /// Clamps out-of-range sections. With indices [0,3,7], section 5 becomes 2 and returns 7,
        /// section -1 becomes 0 and returns 0, and an empty array returns 0.
        /// </summary>
        public int GetPositionForSection(int section)
        {
            if (_sectionIndices.Length == 0)
                return 0;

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
        /// Returns the section before the first start beyond the position. With [0,3,7], position 4
        /// stops at index 2 and returns 1, and position 9 falls through to 2.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            for (int i = 0; i < _sectionIndices.Length; i++)
            {
                if (position < _sectionIndices[i])
                {
                    return i - 1;
                }
            }
            return _sectionIndices.Length - 1;
        }

        public Java.Lang.Object[] GetSections() => _sectionDates;

        /// <summary>
        /// Resets the list and both section arrays to empty, which also makes the section lookups
        /// usable, then redraws.
        /// </summary>
        public virtual void Clear()
        {
            _list = new List<AssetExpense>();
            _sectionIndices = new int[0];
            _sectionDates = new Java.Lang.Object[0];
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Indices must be rebuilt before dates, because GetSectionDates sizes and reads from
        /// _sectionIndices.
        /// </summary>
        public virtual void Restore()
        {
            _sectionIndices = GetSectionIndices();
            _sectionDates = GetSectionDates();
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Only the list changes here. The section arrays still describe the list from the last
        /// Restore.
        /// </summary>
        public void Refresh(List<AssetExpense> list)
        {
            _list = list;
            NotifyDataSetChanged();
        }

        public AssetExpense ElementAt(int position) => _list[position];

        /// <summary>
        /// Opens a section wherever an item's short date string differs from the one before. Dates
        /// day1, day1, day2, day1 give [0,2,3], so a day that comes back later opens a new section.
        /// The comparison uses DateUtc as stored, not local time.
        /// </summary>
        private int[] GetSectionIndices()
        {
            if (_list.Count == 0)
                return new int[0];

            var sectionIndices = new List<int>();
            var previousSection = _list[0].DateUtc.ToShortDateString();
            sectionIndices.Add(0);

            for (var i = 1; i < _list.Count; i++)
            {
                var item = _list[i];
                var section = item.DateUtc.ToShortDateString();
                if (section != previousSection)
                {
                    previousSection = item.DateUtc.ToShortDateString();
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
            var sectionDates = new Java.Lang.Object[_sectionIndices.Length];

            for (int i = 0; i < _sectionIndices.Length; i++)
            {
                // Labels each section with the short date of its first item.
                sectionDates[i] = new Java.Lang.String(_list[_sectionIndices[i]].DateUtc.ToShortDateString());
            }
            return sectionDates;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag.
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
            public TextView Distance { get; set; }
            public RelativeLayout DurationLayout { get; set; }
        }
    }
}
