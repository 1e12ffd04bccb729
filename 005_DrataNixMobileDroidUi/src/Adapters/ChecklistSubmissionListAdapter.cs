/*
 * Feeds a sticky-header Android list of checklist submissions grouped by local calendar day. The
 * constructor and Refresh pass the incoming list through SortAssetChecklistHistoryList, which
 * fills three pieces of shared state: the reordered item list, the start position of each day
 * section and the day labels. Every other member reads that state, so the sort must run before the
 * list is shown. GetView binds one submission row, GetHeaderId and GetHeaderView give rows from
 * the same local day one date header, and the ISectionIndexer methods map between sections and
 * positions. Row and header views are recycled through holders kept in each view's Tag.
 */
using Android.Graphics;
using mobile.droid;
using StickyListHeaders;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Object = Java.Lang.Object;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class ChecklistSubmissionListAdapter : BaseAdapter<ChecklistSubmission>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;
        /// <summary>
        /// Rows in display order, grouped by day and newest first within each day; replaced as a
        /// whole on every sort rather than edited in place.
        /// </summary>
        private List<ChecklistSubmission> _assetChecklistHistoryList;
        /// <summary>
        /// Ascending positions where each day section starts, e.g. {0, 3, 7} for days holding 3, 4
        /// and some further rows; empty when the source list is empty.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Day labels, one per section in the same order as _sectionIndices, wrapped as Java
        /// objects for GetSections.
        /// </summary>
        private Object[] _sectionDates;
        private IChecklistProvider _checklistProvider;
        private IPlatformUi _platformUi;

        /// <summary>
        /// Resolved from the Unity container on the first read and cached in the backing field
        /// afterwards.
        /// </summary>
        protected IChecklistProvider ChecklistProvider => _checklistProvider ?? (_checklistProvider = Infrastructure.Unity.Container.Resolve<IChecklistProvider>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public ChecklistSubmissionListAdapter(BaseActivity context, List<ChecklistSubmission> AssetChecklistHistoryList) : base()
        {
            _context = context;
            // Must run here because Count, the indexer and every view method read
            // _assetChecklistHistoryList and the section arrays, which only this call assigns.
            SortAssetChecklistHistoryList(AssetChecklistHistoryList);
        }
        public override int Count => _assetChecklistHistoryList.Count;

        public override ChecklistSubmission this[int index] => _assetChecklistHistoryList[index];

        public override long GetItemId(int position)
        {
            // The id is just the position, so it does not follow a submission when Refresh
            // reorders the list.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder viewHolders = null;
            var view = convertView;
            // Using the convert view helps improve performance and decrease lag.

            var item = this[position];
            if (view != null)
            {
                // The cast yields null if the recycled view carries no ItemViewHolder, and the
                // next block then inflates a fresh row.
                viewHolders = view.Tag as ItemViewHolder;
            }

            if (viewHolders == null)
            {
                viewHolders = new ItemViewHolder();
                // Passing false for attachToRoot lets the list attach the row itself while still
                // using the parent's layout parameters.
                view = _context.LayoutInflater.Inflate(Resource.Layout.checklist_submission_list_item, parent, false);

                viewHolders.ChecklistTemplateNameLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistTemplateName);
                viewHolders.CompletedByLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistUser);
                viewHolders.CompletedTimeLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistTimestamp);
                viewHolders.LocationLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistGeofenceName);
                viewHolders.ProjectLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistProjectName);
                viewHolders.CommentLabel = view.FindViewById<TextView>(Resource.Id.lblChecklistComment);

                viewHolders.SeverityImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistStatus);
                viewHolders.CompletedByImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistUser);
                viewHolders.CompletedTimeImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistTimestamp);
                viewHolders.LocationImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistGeofenceName);
                viewHolders.ProjectImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistProjectName);
                viewHolders.CommentImage = view.FindViewById<ImageView>(Resource.Id.imgChecklistComment);

                viewHolders.SeverityLayout = view.FindViewById<RelativeLayout>(Resource.Id.severityLayout);
                // Keeping the holder on the view means later reuses skip the FindViewById lookups.
                view.Tag = viewHolders;
            }

            // Rows are recycled, so every visibility is reset here and in the branches below;
            // otherwise state from the previous submission would remain.
            viewHolders.SeverityImage.Visibility = ViewStates.Visible;
            viewHolders.SeverityLayout.Visibility = ViewStates.Gone;
            viewHolders.ChecklistTemplateNameLabel.Text = item.ChecklistTemplateName;


            // Gray, orange and red tint the status icon for Information, Minor and Major, and the
            // severity area stays hidden for None or any other value.
            switch (item.SeverityFlagEnum)
            {
                case ChecklistSeverityFlags.Information:
                    viewHolders.SeverityLayout.Visibility = ViewStates.Visible;
                    viewHolders.SeverityImage.SetColorFilter(Color.Gray);
                    break;
                case ChecklistSeverityFlags.Minor:
                    viewHolders.SeverityLayout.Visibility = ViewStates.Visible;
                    viewHolders.SeverityImage.SetColorFilter(Color.Orange);
                    break;
                case ChecklistSeverityFlags.Major:
                    viewHolders.SeverityLayout.Visibility = ViewStates.Visible;
                    viewHolders.SeverityImage.SetColorFilter(Color.Red);
                    break;
                case ChecklistSeverityFlags.None:
                default:
                    viewHolders.SeverityLayout.Visibility = ViewStates.Gone;
                    break;
            }

            viewHolders.CompletedByLabel.Text = item.Username.ToString();
            // The finish time is converted from UTC to device local time and shown as a 24-hour
            // clock, e.g. 14:05; the date itself appears only in the section header.
            viewHolders.CompletedTimeLabel.Text = item.FinishedDateTimeUtc.ToLocalTime().ToString("HH:mm");
            viewHolders.LocationLabel.Text = item.GeoFenceName.ToString();

            // Both the label and its icon are hidden when there is no project, and both shown
            // again otherwise, because the row may have been hidden for an earlier item.
            if (string.IsNullOrEmpty(item.ProjectName))
            {
                viewHolders.ProjectLabel.Visibility = ViewStates.Gone;
                viewHolders.ProjectImage.Visibility = ViewStates.Gone;
            }
            else
            {
                viewHolders.ProjectLabel.Text = item.ProjectName.ToString();
                viewHolders.ProjectLabel.Visibility = ViewStates.Visible;
                viewHolders.ProjectImage.Visibility = ViewStates.Visible;
            }

            // Same hide-or-show pairing as the project line, keyed on the resolved comment.
            if (string.IsNullOrEmpty(item.ResolvedComment))
            {
                viewHolders.CommentLabel.Visibility = ViewStates.Gone;
                viewHolders.CommentImage.Visibility = ViewStates.Gone;
            }
            else
            {
                viewHolders.CommentLabel.Text = item.ResolvedComment;
                viewHolders.CommentLabel.Visibility = ViewStates.Visible;
                viewHolders.CommentImage.Visibility = ViewStates.Visible;
            }

            return view;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag.
        /// </summary>
        private class ItemViewHolder : Object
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

        /// <summary>
        /// Unlike GetView, a non-null convertView is assumed to carry a HeaderViewHolder, so the
        /// cast fails if a view without one is passed in.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;

            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.checklist_submission_header, parent, false);
                holder.Date = convertView.FindViewById<TextView>(Resource.Id.txtDate);
                holder.Distance = convertView.FindViewById<TextView>(Resource.Id.txtDistance);
                holder.DistanceImage = convertView.FindViewById<ImageView>(Resource.Id.imgDistance);
                holder.DailyDuration = convertView.FindViewById<TextView>(Resource.Id.txtDailyDuration);
                holder.DailyDurationImage = convertView.FindViewById<ImageView>(Resource.Id.imgDailyDuration);
                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var date = _assetChecklistHistoryList[position].FinishedDateTimeUtc.ToLocalTime();
            // Builds a day name, day number, abbreviated month and year with invariant culture,
            // giving English names on every device.
            holder.Date.Text = $"{date.ToString("dddd", CultureInfo.InvariantCulture)}, {date.Day} {date.ToString("MMM", CultureInfo.InvariantCulture)} {date.Year}";

            // The distance and daily duration parts of the header layout are hidden for every
            // header.
            holder.DistanceImage.Visibility = ViewStates.Gone;
            holder.DailyDurationImage.Visibility = ViewStates.Gone;

            holder.Distance.Visibility = ViewStates.Gone;
            holder.DailyDuration.Visibility = ViewStates.Gone;


            return convertView;
        }

        private class HeaderViewHolder : Object
        {
            public TextView Date { get; set; }
            public TextView Distance { get; set; }
            public ImageView DistanceImage { get; set; }
            public TextView DailyDuration { get; set; }
            public ImageView DailyDurationImage { get; set; }
        }

        /// <summary>
        /// Rows whose local finish dates give the same short date string share an id, which the
        /// sticky list uses to place adjacent rows under one header.
        /// </summary>
        public long GetHeaderId(int position)
        {
            return _assetChecklistHistoryList[position].FinishedDateTimeUtc.ToLocalTime().ToShortDateString().GetHashCode();
        }

        /// <summary>
        /// Clamps the requested section into range, e.g. with {0, 3, 7} section 5 becomes 2 and
        /// returns 7, section -1 becomes 0 and returns 0; an empty list returns 0.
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
        /// Returns the section before the first start greater than the position, e.g. with {0, 3,
        /// 7} position 4 stops at 7 and returns 1, and position 9 returns 2. With no sections, or a
        /// negative position, the result is -1.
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

        public Object[] GetSections()
        {
            return _sectionDates;
        }

        public void Refresh(List<ChecklistSubmission> assetChecklistHistoryList)
        {
            SortAssetChecklistHistoryList(assetChecklistHistoryList);
            NotifyDataSetChanged();
        }

        public ChecklistSubmission ElementAt(int position)
        {
            return _assetChecklistHistoryList[position];
        }

        /// <summary>
        /// Section starts are recorded as positions in the input list, so they line up with the
        /// rebuilt list's group starts only when the input already keeps each day's submissions
        /// together.
        /// </summary>
        private void SortAssetChecklistHistoryList(IReadOnlyList<ChecklistSubmission> AssetChecklistHistoryList)
        {
            Dictionary<string, List<ChecklistSubmission>> m_ChecklistHistoryByDay = new Dictionary<string, List<ChecklistSubmission>>();

            //List for storing where next section would begin for the GetSectionForPosition(int position) method
            var sectionIndices = new List<int>();

            for (var i = 0; i < AssetChecklistHistoryList.Count; i++)
            {
                var localFinishedTime = AssetChecklistHistoryList[i].FinishedDateTimeUtc.ToLocalTime();

                // The grouping key is built from the local finish time, so submissions finished on
                // the same local day land in the same group even when their UTC dates differ.
                var strDate = $"{localFinishedTime.DayOfWeek} {localFinishedTime.Day} {localFinishedTime.ToString("MMM", CultureInfo.InvariantCulture)} {localFinishedTime.Year}";

                if (m_ChecklistHistoryByDay.ContainsKey(strDate))
                {
                    m_ChecklistHistoryByDay[strDate].Add(AssetChecklistHistoryList[i]);
                }
                else
                {
                    m_ChecklistHistoryByDay.Add(strDate, new List<ChecklistSubmission>
                    {
                        AssetChecklistHistoryList[i]
                    });
                    // Only the first submission seen for a new day records a section start.
                    sectionIndices.Add(i);
                }
            }

            _sectionIndices = sectionIndices.ToArray();

            // Keys are copied once so that _sectionDates and the rebuild loop below use the same
            // day order.
            string[] arrDates = m_ChecklistHistoryByDay.Keys.ToArray();

            _sectionDates = Array.ConvertAll(arrDates, key => (Object)(key));

            // Needed so that getView method acceses list in the same order
            _assetChecklistHistoryList = new List<ChecklistSubmission>();

            foreach (string key in arrDates)
            {
                // Each day's group is reordered newest first by finish time before it is appended
                // to the display list.
                m_ChecklistHistoryByDay[key] = m_ChecklistHistoryByDay[key].OrderByDescending(t => t.FinishedDateTimeUtc).ToList();
                _assetChecklistHistoryList.AddRange(m_ChecklistHistoryByDay[key]);
            }
        }
    }
}
