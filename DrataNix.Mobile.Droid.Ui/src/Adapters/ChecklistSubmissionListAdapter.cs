/*
 * Binds checklist submissions to a sticky-header Android list, grouped by project or by local
 * finish day depending on the checklist provider's current sort mode.
 * SortChecklistSubmissionsList, run by the constructor and by Refresh, buckets submissions under a
 * group key, records section starts and keys, and rebuilds the adapter's list group by group.
 * GetView, GetHeaderView and GetHeaderId read the sort mode again on each call to choose project
 * or date text, and GetView also reads the filter to pick the row title. Rows hide empty project
 * and comment lines and tint a severity badge by flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class ChecklistSubmissionListAdapter : BaseAdapter<ChecklistSubmission>, IStickyListHeadersAdapter
    {
        private readonly BaseActivity _context;
        /// <summary>
        /// The flattened, grouped list, written only by SortChecklistSubmissionsList.
        /// </summary>
        private List<ChecklistSubmission> _checklistSubmissionsList;
        /// <summary>
        /// Positions in the input list where each group key first appeared.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// The group keys as Java strings, in the same order as the dictionary keys they were taken
        /// from.
        /// </summary>
        private Java.Lang.Object[] _keys;

        private IChecklistProvider _checklistProvider;
        /// <summary>
        /// Resolved on first access and cached in the backing field, which GetView later reads
        /// directly.
        /// </summary>
        protected IChecklistProvider ChecklistProvider => _checklistProvider ?? (_checklistProvider = Infrastructure.Unity.Container.Resolve<IChecklistProvider>());

        private IPlatformUi _platformUi;
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        /// Sorting happens immediately, so the checklist provider must be resolvable when the
        /// adapter is constructed.
        /// </summary>
        public ChecklistSubmissionListAdapter(BaseActivity context, List<ChecklistSubmission> ChecklistSubmissionsList)
        {
            _context = context;

            SortChecklistSubmissionsList(ChecklistSubmissionsList);
        }

        public override int Count => _checklistSubmissionsList.Count;

        public override ChecklistSubmission this[int index] => _checklistSubmissionsList[index];

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var view = convertView;

            var item = this[position];

            // Reuses a recycled row only when its Tag is an ItemViewHolder, otherwise inflates a
            // new one.
            if (view != null)
                holder = view.Tag as ItemViewHolder;

            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.checklistsubmission__list_item, parent, false);
                holder.ChecklistTemplateNameLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__checklistTemplateNameLabel__TextView);
                holder.CompletedByLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__completedBy__TextView);
                holder.CompletedTimeLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__completedTime__TextView);
                holder.LocationLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__location__TextView);
                holder.ProjectLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__project__TextView);
                holder.CommentLabel = view.FindViewById<TextView>(Resource.Id.checklistSubmissionItem__comment__TextView);

                holder.SeverityImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem__severity__ImageView);
                holder.CompletedByImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem_completedByImage);
                holder.CompletedTimeImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem_completedTimeImage);
                holder.LocationImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem_locationImage);
                holder.ProjectImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem_projectImage);
                holder.CommentImage = view.FindViewById<ImageView>(Resource.Id.checklistSubmissionItem_commentImage);

                holder.SeverityLayout = view.FindViewById<RelativeLayout>(Resource.Id.checklistSubmissionItem__severityLayout);

                view.Tag = holder;
            }

            // The badge layout is reset to Gone before the flag switch, so flags with no case
            // leave no badge from a recycled row.
            holder.SeverityImage.Visibility = ViewStates.Visible;
            holder.SeverityLayout.Visibility = ViewStates.Gone;

            

            // An Asset filter titles the row with the asset name, and Template or any other filter
            // uses the template name. A null name falls back to "Submission at" plus the local
            // finish time in the current culture's default format.
            switch (ChecklistProvider.GetChecklistSubmissionFilter())
            {
                case ChecklistFilter.Asset:
                    holder.ChecklistTemplateNameLabel.Text = item.AssetName ?? $"Submission at {item.FinishedDateTimeUtc.ToLocalTime()}";
                    break;
                case ChecklistFilter.Template:
                    holder.ChecklistTemplateNameLabel.Text = item.ChecklistTemplateName ?? $"Submission at {item.FinishedDateTimeUtc.ToLocalTime()}";
                    break;
                default:
                    holder.ChecklistTemplateNameLabel.Text =
                        item.ChecklistTemplateName ?? $"Submission at {item.FinishedDateTimeUtc.ToLocalTime()}";
                    break;
            }

            // Attention tints the badge gray, Severe tints it orange and Critical tints it red.
            // Any other flag value hides the badge.
            switch (item.SeverityFlagEnum)
            {
                case ChecklistSeverityFlags.Attention:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Gray);
                    break;
                case ChecklistSeverityFlags.Severe:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Orange);
                    break;
                case ChecklistSeverityFlags.Critical:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Red);
                    break;
                default:
                    holder.SeverityLayout.Visibility = ViewStates.Gone;
                    break;
            }

            holder.CompletedByLabel.Text = item.Username;

            // Reads the backing field rather than the property, relying on the ChecklistProvider
            // access in the filter switch above to have already resolved and cached it.
            var checklistSort = _checklistProvider.GetChecklistSubmissionSort();

            var completedTime = _checklistSubmissionsList[position].FinishedDateTimeUtc.ToLocalTime();

            // In project mode the header shows the project, so the row carries the full weekday,
            // day, month and year. Otherwise the header shows the day, and the row only needs the
            // time.
            if (checklistSort == ChecklistSort.Project)
            {
                holder.CompletedTimeLabel.Text = $"{completedTime.ToString("dddd", CultureInfo.InvariantCulture)}, {completedTime.Day} {completedTime.ToString("MMM", CultureInfo.InvariantCulture)} {completedTime.Year}";
            }
            else
            {
                holder.CompletedTimeLabel.Text = $"{completedTime:HH:mm}";
            }

            holder.LocationLabel.Text = item.GeoFenceName;

            // The project line is hidden in project mode because the header already names the
            // project.
            if (string.IsNullOrEmpty(item.ProjectName) || checklistSort == ChecklistSort.Project)
            {
                holder.ProjectLabel.Visibility = ViewStates.Gone;
                holder.ProjectImage.Visibility = ViewStates.Gone;
            }
            else
            {
                holder.ProjectLabel.Text = item.ProjectName;
                holder.ProjectLabel.Visibility = ViewStates.Visible;
                holder.ProjectImage.Visibility = ViewStates.Visible;
            }

            // The comment line and its icon appear only when there is a resolved comment.
            if (string.IsNullOrEmpty(item.ResolvedComment))
            {
                holder.CommentLabel.Visibility = ViewStates.Gone;
                holder.CommentImage.Visibility = ViewStates.Gone;
            }
            else
            {
                holder.CommentLabel.Text = item.ResolvedComment;
                holder.CommentLabel.Visibility = ViewStates.Visible;
                holder.CommentImage.Visibility = ViewStates.Visible;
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
                holder.DistanceImage = convertView.FindViewById<ImageView>(Resource.Id.activityHoursHeader__distance__ImageView);
                holder.DailyDuration = convertView.FindViewById<TextView>(Resource.Id.activityHoursHeader__DailyActivityHours__TextView);
                holder.DailyDurationImage = convertView.FindViewById<ImageView>(Resource.Id.activityHoursHeader__DailyActivityHours__ImageView);

                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var checklistSort = ChecklistProvider.GetChecklistSubmissionSort();

            // Header text uses the same key as GetHeaderId, so a null project reads "No Project".
            if (checklistSort == ChecklistSort.Project)
            {
                var projectName = _checklistSubmissionsList[position].ProjectName ?? "No Project";
                holder.Date.Text = projectName;
            }
            else
            {
                var localTime = _checklistSubmissionsList[position].FinishedDateTimeUtc.ToLocalTime();

                holder.Date.Text = $"{localTime.ToString("dddd", CultureInfo.InvariantCulture)}, {localTime.Day} {localTime.ToString("MMM", CultureInfo.InvariantCulture)} {localTime.Year}";

            }


            // The distance and duration views of the shared header layout are hidden on every
            // bind, not only at inflation.
            holder.DistanceImage.Visibility = ViewStates.Gone;
            holder.DailyDurationImage.Visibility = ViewStates.Gone;
            holder.Distance.Visibility = ViewStates.Gone;
            holder.DailyDuration.Visibility = ViewStates.Gone;

            return convertView;
        }

        /// <summary>
        /// Hashes exactly the string the header displays, so consecutive rows with the same project
        /// or the same local day share one header.
        /// </summary>
        public long GetHeaderId(int position)
        {
            string sortName;

            var checklistSort = ChecklistProvider.GetChecklistSubmissionSort();

            if (checklistSort == ChecklistSort.Project)
            {
                var projectName = _checklistSubmissionsList[position].ProjectName ?? "No Project";
                sortName = projectName;
            }
            else
            {
                var localTime = _checklistSubmissionsList[position].FinishedDateTimeUtc.ToLocalTime();

                sortName = $"{localTime.ToString("dddd", CultureInfo.InvariantCulture)}, {localTime.Day} {localTime.ToString("MMM", CultureInfo.InvariantCulture)} {localTime.Year}";
            }

            return sortName.GetHashCode();
        }

        /// <summary>
        /// Clamps the section into range. With indices [0,2,5], section 9 returns 5, section -3
        /// returns 0, and an empty array returns 0.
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
        /// With [0,2,5], position 3 stops at index 2 and returns 1, position 6 falls through to 2,
        /// and a negative position returns -1.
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

        public Java.Lang.Object[] GetSections() => _keys;

        /// <summary>
        /// Re-reads the sort mode, so call it after the mode changes to regroup the list before
        /// redrawing.
        /// </summary>
        public void Refresh(List<ChecklistSubmission> checklistSubmissionsList)
        {
            SortChecklistSubmissionsList(checklistSubmissionsList);

            NotifyDataSetChanged();
        }

        public ChecklistSubmission ElementAt(int position) => _checklistSubmissionsList[position];

        private class ItemViewHolder : Java.Lang.Object
        {
            public TextView ChecklistTemplateNameLabel { get; set; }
            public TextView CompletedByLabel { get; set; }
            public TextView CompletedTimeLabel { get; set; }
            public TextView LocationLabel { get; set; }
            public TextView ProjectLabel { get; set; }
            public TextView CommentLabel { get; set; }

            public ImageView SeverityImage { get; set; }
            public ImageView CompletedByImage { get; set; }
            public ImageView CompletedTimeImage { get; set; }
            public ImageView LocationImage { get; set; }
            public ImageView ProjectImage { get; set; }
            public ImageView CommentImage { get; set; }

            public RelativeLayout SeverityLayout { get; set; }
        }

        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView Date { get; set; }
            public TextView Distance { get; set; }
            public ImageView DistanceImage { get; set; }
            public TextView DailyDuration { get; set; }
            public ImageView DailyDurationImage { get; set; }
        }

        /// <summary>
        /// Buckets submissions by key in one pass, then rebuilds the flat list bucket by bucket.
        /// For example, in project mode with A in X, B with no project and C in X, the keys are "X"
        /// and "No Project", _sectionIndices is [0,1], and A and C end up adjacent in the X bucket.
        /// </summary>
        private void SortChecklistSubmissionsList(IReadOnlyList<ChecklistSubmission> submissionsList)
        {
            var sortedorderList = new Dictionary<string, List<ChecklistSubmission>>();
            var indexList = new List<int>();

            // The mode is read once, so every key in one pass uses the same grouping.
            var checklistSort = ChecklistProvider.GetChecklistSubmissionSort();

            //make list of ChecklistSubmission and indexes
            for (var i = 0; i < submissionsList.Count; i++)
            {
                string sortName;

                if (checklistSort == ChecklistSort.Project)
                {
                    // Submissions without a project share the "No Project" group.
                    sortName = submissionsList[i].ProjectName ?? "No Project";
                    sortName = sortName ?? "";
                }
                else
                {
                    var localTime = submissionsList[i].FinishedDateTimeUtc.ToLocalTime();

                    // The date key uses the local weekday enum name, day, invariant abbreviated
                    // month and year, so submissions finished on the same local day share a bucket
                    // wherever they sit in the input.
                    sortName = $"{localTime.DayOfWeek} {localTime.Day} {localTime.ToString("MMM", CultureInfo.InvariantCulture)} {localTime.Year}";
                }

                // Only the first occurrence of a key records its input index. Later matches just
                // join the existing bucket.
                if (sortedorderList.ContainsKey(sortName))
                {
                    sortedorderList[sortName].Add(submissionsList[i]);
                }
                else
                {
                    sortedorderList.Add(sortName, new List<ChecklistSubmission> { submissionsList[i] });
                    indexList.Add(i);
                }
            }

            //get indices of start of list items
            _sectionIndices = indexList.ToArray();

            var day = sortedorderList.Keys.ToArray();
            // Converts the keys to Java strings for GetSections.
            _keys = Array.ConvertAll(day, k => new Java.Lang.String(k));

            _checklistSubmissionsList = new List<ChecklistSubmission>();

            // In project mode, OrderBy is stable, so submissions with equal project names keep
            // their input order. In date mode, each day's bucket is ordered newest first by finish
            // time.
            foreach (var k in day)
            {
                if (checklistSort == ChecklistSort.Project)
                {
                    sortedorderList[k] = sortedorderList[k].OrderBy(t => t.ProjectName).ToList();
                }
                else
                {
                    sortedorderList[k] = sortedorderList[k].OrderByDescending(t => t.FinishedDateTimeUtc).ToList();
                }

                _checklistSubmissionsList.AddRange(sortedorderList[k]);
            }
        }
    }
}
