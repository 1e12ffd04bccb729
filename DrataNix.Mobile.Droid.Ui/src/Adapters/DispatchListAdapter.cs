/*
 * Shows dispatch requests in a list with sticky section headers and a section index. Refresh,
 * which the constructor also calls, splits the requests into "Active Requests" (Accepted,
 * InProgress, Cancelled) and "Pending Requests" (every other state). It sorts each group newest
 * first and lays the groups end to end in one flat list, recording where each group starts.
 * GetView, the header methods and the ISectionIndexer methods all read this flat list and its
 * start indices, so they match only after Refresh has run.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Ui;
using DrataNix.Mobile.Common.Models;
using System;
using DrataNix.Mobile.Core.Providers.Interface;
using StickyListHeaders;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    /// <summary>
    /// Implements both the sticky-header adapter and ISectionIndexer from one grouping, built in
    /// SortDispatchList.
    /// </summary>
    internal class DispatchListAdapter : BaseAdapter<DispatchRequest>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;
        /// <summary>
        /// The flattened, grouped and sorted list that every position refers to.
        /// </summary>
        private List<DispatchRequest> _dispatchRequestList;
        private Dictionary<string, List<DispatchRequest>> _indexedDispatchRequests = new Dictionary<string, List<DispatchRequest>>();
        /// <summary>
        /// Start position of each section in _dispatchRequestList. With 2 active and 3 pending
        /// requests this holds [0, 2].
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Section names boxed as Java objects, in the same order as _sectionIndices, for
        /// GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionTitles;
        private IDispatchProvider _dispatchProvider;
        private IPlatformUi _platformUi;
        
        /// <summary>
        /// Resolved from the Unity container the first time it is read, then cached.
        /// </summary>
        protected IDispatchProvider DispatchProvider => _dispatchProvider ?? (_dispatchProvider = Infrastructure.Unity.Container.Resolve<IDispatchProvider>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public DispatchListAdapter(BaseActivity context, List<DispatchRequest> dispatchRequests)
        {
            _context = context;
            // Builds the grouped list straight away, so Count and the indexers work from the first
            // layout pass.
            Refresh(dispatchRequests);
        }

        public override int Count => _dispatchRequestList.Count;

        public override DispatchRequest this[int index] => _dispatchRequestList[index];

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Stored in View.Tag so a recycled row can reuse its looked-up child views.
        /// </summary>
        class ItemViewHolder : Java.Lang.Object
        {
            public TextView DispatchTitle { get; set; }
            public TextView DispatchLocation { get; set; }
            public TextView DispatchRequestTime { get; set; }
            public TextView DispatchDescription { get; set; }
            public TextView DispatchState { get; set; }
            public TextView DispatchUserComment { get; set; }
            public ImageView DispatchStateImage { get; set; }
            public LinearLayout DispatchCommentLayout { get; set; }
            public LinearLayout DispatchStateLayout { get; set; }

        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            DispatchListAdapter.ItemViewHolder itemViewHolder = null;
            View view = convertView;
            var request = this[position];

            // A recycled view without an ItemViewHolder tag is thrown away and a new row is
            // inflated.
            if (view != null)
            {
                itemViewHolder = view.Tag as DispatchListAdapter.ItemViewHolder;
            }

            if (itemViewHolder == null)
            {
                itemViewHolder = new DispatchListAdapter.ItemViewHolder();
                view = ((Android.App.Activity)_context).LayoutInflater.Inflate(Resource.Layout.DispatchItemLayout, parent, false);
                itemViewHolder.DispatchTitle = view.FindViewById<TextView>(Resource.Id.DispatchTitle);
                itemViewHolder.DispatchLocation = view.FindViewById<TextView>(Resource.Id.DispatchLocation);
                itemViewHolder.DispatchRequestTime = view.FindViewById<TextView>(Resource.Id.DispatchRequestTime);
                itemViewHolder.DispatchDescription = view.FindViewById<TextView>(Resource.Id.DispatchDescription);
                itemViewHolder.DispatchUserComment = view.FindViewById<TextView>(Resource.Id.DispatchUserComment);
                itemViewHolder.DispatchState = view.FindViewById<TextView>(Resource.Id.DispatchState);
                itemViewHolder.DispatchStateImage = view.FindViewById<ImageView>(Resource.Id.DispatchStateImage);
                itemViewHolder.DispatchCommentLayout = view.FindViewById<LinearLayout>(Resource.Id.DispatchCommentLayout);
                itemViewHolder.DispatchStateLayout = view.FindViewById<LinearLayout>(Resource.Id.DispatchStateLayout);
                view.Tag = itemViewHolder;
            }


            itemViewHolder.DispatchTitle.Text = request.Title.ToString();
            itemViewHolder.DispatchLocation.Text = request.Location.ToString();
            // Formatted from the stored value as is: full weekday name, two-digit day, full month
            // name, then 24-hour time.
            itemViewHolder.DispatchRequestTime.Text = request.DateTimeUtc.ToString("dddd dd MMMM - HH:mm");
            itemViewHolder.DispatchDescription.Text = request.Description.ToString();
            // Cleared first so a recycled row does not keep the previous request's state text.
            itemViewHolder.DispatchState.Text = string.Empty;

            // The comment area appears only when Reason has visible text, and is hidden again on
            // reuse otherwise.
            if (string.IsNullOrWhiteSpace(request.Reason))
            {
                itemViewHolder.DispatchCommentLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                itemViewHolder.DispatchUserComment.Text = request.Reason;
                itemViewHolder.DispatchCommentLayout.Visibility = ViewStates.Visible;
            }


            // Accepted and InProgress share the check icon and Cancelled uses the block icon. The
            // drawables are looked up by name in the app's package at runtime. All other states
            // hide the state area.
            switch (request.DispatchState)
            {
                case DestinationDispatchStateEnum.Accepted:
                    itemViewHolder.DispatchState.Text = "Accepted";
                    itemViewHolder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, ((Android.App.Activity)_context).Application.PackageName));
                    itemViewHolder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                case DestinationDispatchStateEnum.InProgress:
                    itemViewHolder.DispatchState.Text = "In Progress";
                    itemViewHolder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, ((Android.App.Activity)_context).Application.PackageName));
                    itemViewHolder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                case DestinationDispatchStateEnum.Cancelled:
                    itemViewHolder.DispatchState.Text = "Cancelled";
                    itemViewHolder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_block_24dp", null, ((Android.App.Activity)_context).Application.PackageName));
                    itemViewHolder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                default:
                    itemViewHolder.DispatchStateLayout.Visibility = ViewStates.Gone;
                    break;
            }

            return view;
        }

        /// <summary>
        /// Holds the three text views of a section header row.
        /// </summary>
        class HeaderViewHolder : Java.Lang.Object
        {
            public TextView RequestState { get; set; }
            public TextView Optional1 { get; set; }
            public TextView Optional2 { get; set; }
         
        }

        #region IStickyListHeadersAdapter implementation

        /// <summary>
        /// A convertView is assumed to be a header made here, so its Tag is cast straight to
        /// HeaderViewHolder.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            DispatchListAdapter.HeaderViewHolder holder;
            if (convertView == null)
            {
                holder = new DispatchListAdapter.HeaderViewHolder();
                convertView = ((Android.App.Activity)_context).LayoutInflater.Inflate(Resource.Layout.DispatchSectionHeaderLayout, parent, false);
                holder.RequestState = convertView.FindViewById<TextView>(Resource.Id.RequestState);
                holder.Optional1 = convertView.FindViewById<TextView>(Resource.Id.optional1);
                holder.Optional2 = convertView.FindViewById<TextView>(Resource.Id.optional2);
                convertView.Tag = holder;
            }
            else
            {
                holder = (DispatchListAdapter.HeaderViewHolder)convertView.Tag;
            }

            // The header title comes from the group of the request at this position, which is the
            // same name GetHeaderId hashes.
            DestinationDispatchStateEnum state = _dispatchRequestList[position].DispatchState;
            holder.RequestState.Text = KeyNameLoader(state);
            holder.Optional1.Text = string.Empty;
            holder.Optional2.Text = string.Empty;

            return convertView;
        }

        /// <summary>
        /// All rows in one group return the same id, the hash of the group name, so the
        /// sticky-header list draws one header per group.
        /// </summary>
        public long GetHeaderId(int position)
        {
            var state = _dispatchRequestList[position].DispatchState;
            return KeyNameLoader(state).GetHashCode();
        }

        #endregion

        #region ISectionIndexer implementation

        /// <summary>
        /// Out-of-range sections are clamped: with indices [0, 2], section 5 becomes 1 and returns
        /// 2, section -1 becomes 0 and returns 0. With no sections the result is 0.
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
        /// Finds the first section that starts after position and returns the one before it. With
        /// [0, 2], position 1 stops at i = 1 and returns 0. Position 4 passes every start and
        /// returns the last section, 1.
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
            return _sectionTitles;
        }

        #endregion

        /// <summary>
        /// Rebuilds the groups, section indices and titles from the new requests, then redraws.
        /// </summary>
        public void Refresh(List<DispatchRequest> dispatchRequests)
        {
            SortDispatchList(dispatchRequests);
            NotifyDataSetChanged();
        }

        public DispatchRequest ElementAt(int position)
        {
            return _dispatchRequestList[position];
        }

        /// <summary>
        /// Rebuilds all three grouped structures from scratch, so nothing from an earlier call is
        /// kept.
        /// </summary>
        private void SortDispatchList(IReadOnlyList<DispatchRequest> dispatchRequests)
        {
            // This local list has the same name as the field, so the field is changed only by the
            // this. assignment at the end.
            var _sectionIndices = new List<int>();
            _indexedDispatchRequests = new Dictionary<string, List<DispatchRequest>>();
            _dispatchRequestList = new List<DispatchRequest>();

            for (int i = 0; i < dispatchRequests.Count; i++)
            {
                var name = KeyNameLoader(dispatchRequests[i].DispatchState);
                if (_indexedDispatchRequests.ContainsKey(name))
                {
                    _indexedDispatchRequests[name].Add(dispatchRequests[i]);
                }
                else
                {
                    _indexedDispatchRequests.Add(name, new List<DispatchRequest>() { dispatchRequests[i] });
                }
            }
            // Sections are ordered by the first letter of their name, so "Active Requests" ('A')
            // comes before "Pending Requests" ('P').
            string[] sectionNames = _indexedDispatchRequests.Keys.OrderBy(k => k.First()).ToArray();
            this._sectionTitles = Array.ConvertAll(sectionNames, input => (Java.Lang.Object)input);
            foreach (var section in sectionNames)
            {
                // Newest first within each section. Each section's start index is the flat list's
                // length just before that section's requests are added.
                _indexedDispatchRequests[section] = _indexedDispatchRequests[section].OrderByDescending(d => d.DateTimeUtc).ToList();
                _sectionIndices.Add(_dispatchRequestList.Count);
                _dispatchRequestList.AddRange(_indexedDispatchRequests[section]);
            }
            this._sectionIndices = _sectionIndices.ToArray();
        }

        /// <summary>
        /// Maps each dispatch state to the name of the group it is listed under.
        /// </summary>
        private string KeyNameLoader(DestinationDispatchStateEnum state)
        {
            if (state == DestinationDispatchStateEnum.Accepted ||
                state == DestinationDispatchStateEnum.Cancelled ||
                state == DestinationDispatchStateEnum.InProgress)
                return "Active Requests";

            return "Pending Requests";
        }
    }
}
