/*
 * Lists dispatch requests in sticky-header sections and supports the section index.
 * SortDispatchList maps each request's state to a section name with KeyNameLoader, orders the
 * sections by the first letter of that name, and sorts each section newest first. It then flattens
 * everything into _dispatchRequestList and records where each section starts in _sectionIndices.
 * GetView, GetHeaderView, GetHeaderId and the ISectionIndexer methods all read those arrays.
 * Refresh must therefore run before any of them, which the constructor does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Mobile.Common.Models;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Java.Lang;
using Exception = System.Exception;
using Object = Java.Lang.Object;
using String = System.String;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class DispatchListAdapter : BaseAdapter<DispatchRequest>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;
        private List<DispatchRequest> _dispatchRequestList;
        private int[] _sectionIndices;
        private Object[] _sectionTitles;
        private IDispatchProvider _dispatchProvider;
        private IPlatformUi _platformUi;

        /// <summary>
        /// Both services are resolved from the Unity container on first access and then cached.
        /// </summary>
        protected IDispatchProvider DispatchProvider => _dispatchProvider ?? (_dispatchProvider = Infrastructure.Unity.Container.Resolve<IDispatchProvider>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public DispatchListAdapter(BaseActivity context, List<DispatchRequest> dispatchRequests)
        {
            _context = context;
            // _dispatchRequestList and _sectionIndices stay null until this call fills them, so
            // Count and the section methods depend on it.
            Refresh(dispatchRequests);
        }

        /// <summary>
        /// Maps a section name to its requests. SortDispatchList replaces it on every refresh.
        /// </summary>
        private Dictionary<String, List<DispatchRequest>> _indexedDispatchRequests = new();
        public override int Count => _dispatchRequestList.Count;

        public override DispatchRequest this[int index] => _dispatchRequestList[index];

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var view = convertView;
            var dispatchRequest = this[position];

            if (view is not null)
            {
                holder = view.Tag as ItemViewHolder;
            }
            // A recycled view without an ItemViewHolder tag gets replaced by a newly inflated row.
            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.dispatch_list_item, parent, false);

                holder.DispatchTitle = view.FindViewById<TextView>(Resource.Id.dispatchTitle);
                holder.DispatchLocation = view.FindViewById<TextView>(Resource.Id.dispatchLocation);
                holder.DispatchRequestTime = view.FindViewById<TextView>(Resource.Id.dispatchRequestTime);
                holder.DispatchDescription = view.FindViewById<TextView>(Resource.Id.dispatchDescription);
                holder.DispatchUserComment = view.FindViewById<TextView>(Resource.Id.dispatchUserComment);
                holder.DispatchState = view.FindViewById<TextView>(Resource.Id.dispatchState);
                holder.DispatchStateImage = view.FindViewById<ImageView>(Resource.Id.dispatchStatusImage);
                holder.DispatchCommentLayout = view.FindViewById<LinearLayout>(Resource.Id.dispatchCommentLayout);
                holder.DispatchStateLayout = view.FindViewById<LinearLayout>(Resource.Id.dispatchStateLayout);

                view.Tag = holder;
            }

            holder.DispatchTitle.Text = dispatchRequest.Title.ToString();
            holder.DispatchLocation.Text = dispatchRequest.Location.ToString();
            // Formats the UTC time with the current culture: full weekday name, two-digit day,
            // full month name, then 24-hour time.
            holder.DispatchRequestTime.Text = dispatchRequest.DateTimeUtc.ToString("dddd dd MMMM - HH:mm");
            holder.DispatchDescription.Text = dispatchRequest.Description.ToString();

            // Cleared on every bind so a reused row does not keep the previous request's state
            // text. Only the Accepted, InProgress and Cancelled cases set it again.
            holder.DispatchState.Text = string.Empty;

            // The comment area appears only when Reason has visible characters. Null, empty or
            // whitespace-only reasons hide it.
            if (string.IsNullOrWhiteSpace(dispatchRequest.Reason))
            {
                holder.DispatchCommentLayout.Visibility = ViewStates.Gone;
            }
            else
            {
                holder.DispatchUserComment.Text = dispatchRequest.Reason;
                holder.DispatchCommentLayout.Visibility = ViewStates.Visible;
            }


            switch (dispatchRequest.DispatchState)
            {
                case DestinationDispatchStateEnum.Accepted:
                    holder.DispatchState.Text = "Accepted";

                    // The drawable is looked up by name in the app's own package at run time.
                    // Accepted and InProgress share the check icon.
                    holder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, _context.Application.PackageName));
                    holder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;
                case DestinationDispatchStateEnum.InProgress:
                    holder.DispatchState.Text = "In Progress";

                    holder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, _context.Application.PackageName));
                    holder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;
                case DestinationDispatchStateEnum.Cancelled:
                    holder.DispatchState.Text = "Cancelled";
                    holder.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_block_24dp", null, _context.Application.PackageName));
                    holder.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;
                // All other states hide the state row; these requests fall under "Pending
                // Requests".
                default:
                    holder.DispatchStateLayout.Visibility = ViewStates.Gone;
                    break;
            }

            return view;
        }


        /// <summary>
        /// Reuses convertView whenever it is non-null and casts its Tag straight to
        /// HeaderViewHolder. Only headers inflated here should ever be passed back in.
        /// </summary>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;
            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.dispatch_section_view, parent, false);
                holder.RequestState = convertView.FindViewById<TextView>(Resource.Id.textDispatchState);
                holder.Optional1 = convertView.FindViewById<TextView>(Resource.Id.textOptional1);
                holder.Optional2 = convertView.FindViewById<TextView>(Resource.Id.textOptional2);
                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }

            var requestState = _dispatchRequestList[position].DispatchState;

            // The header text is the section name of the request at this position. The sticky list
            // draws a header when consecutive header ids change.
            holder.RequestState.Text = KeyNameLoader(requestState);
            holder.Optional1.Text = string.Empty;
            holder.Optional2.Text = string.Empty;

            return convertView;
        }

        /// <summary>
        /// Requests in the same section share one id because the id is the hash of the same section
        /// string. String hashes stay stable within one process, so grouping holds for the whole
        /// run.
        /// </summary>
        public long GetHeaderId(int position)
        {
            DestinationDispatchStateEnum requestState = _dispatchRequestList[position].DispatchState;

            return KeyNameLoader(requestState).GetHashCode();
        }

        /// <summary>
        /// Clamps out-of-range sections to the first or last section. For example, with indices [0,
        /// 2], section 5 returns 2 and section -1 returns 0. With no sections it returns 0.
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
        /// Returns the last section whose start index is at or below the position. With indices [0,
        /// 2], position 1 stops at i = 1 (1 &lt; 2) and returns 0, while position 4 falls through
        /// and returns 1. With no sections it returns -1.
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

        /// <summary>
        /// The section titles are the section name strings, boxed as Java objects in the same order
        /// as _sectionIndices.
        /// </summary>
        public Object[] GetSections()
        {
            return _sectionTitles;
        }

        public void Refresh(List<DispatchRequest> dispatchRequests)
        {
            SortDispatchList(dispatchRequests);
            NotifyDataSetChanged();
        }


        /// <summary>
        /// Same lookup as the indexer, into the flattened, sorted list.
        /// </summary>
        public DispatchRequest ElementAt(int position)
        {
            return _dispatchRequestList[position];
        }

        /// <summary>
        /// Splits events up according to the state of the dispatch request
        /// This will seperate the listview items into 2 sections.
        /// This also handles ordering the data in descending order.
        /// </summary>
        /// <param name="dispatchRequests"></param>
        private void SortDispatchList(IReadOnlyList<DispatchRequest> dispatchRequests)
        {

            // Collects the start index of each section within the flattened list as sections are
            // appended.
            var existedItems = new List<int>();

            //create a dictionary to hold the separated dispatch lists based on state
            _indexedDispatchRequests = new Dictionary<string, List<DispatchRequest>>();
            _dispatchRequestList = new List<DispatchRequest>();

            // Groups requests by section name in input order. The first request seen for a name
            // creates that name's list.
            for (int i = 0; i < dispatchRequests.Count; i++)
            {
                var indexDispatchRequest = KeyNameLoader(dispatchRequests[i].DispatchState);

                if (_indexedDispatchRequests.ContainsKey(indexDispatchRequest))
                {
                    _indexedDispatchRequests[indexDispatchRequest].Add(dispatchRequests[i]);
                }
                else
                {
                    _indexedDispatchRequests.Add(indexDispatchRequest, new List<DispatchRequest> { dispatchRequests[i] });
                }
            }

            //sort the data descending and store finished lists in a list of dispatch requests
            var keyList = _indexedDispatchRequests.Keys.OrderBy(k => k.First()).ToArray();

            _sectionTitles = System.Array.ConvertAll<string, Object>(keyList, k => (Object)k);

            // For example, 2 active and 3 pending requests produce the list [A, A, P, P, P] and
            // start indices [0, 2]. Within each section, the most recent DateTimeUtc comes first.
            foreach (var key in keyList)
            {
                _indexedDispatchRequests[key] =
                    _indexedDispatchRequests[key].OrderByDescending(d => d.DateTimeUtc).ToList();

                existedItems.Add(_dispatchRequestList.Count);
                _dispatchRequestList.AddRange(_indexedDispatchRequests[key]);
            }

            _sectionIndices = existedItems.ToArray();
        }

        /// <summary>
        /// Accepted, Cancelled and InProgress map to the active section. Every other state maps to
        /// the pending section.
        /// </summary>
        private String KeyNameLoader(DestinationDispatchStateEnum state)
        {
            switch (state)
            {
                case DestinationDispatchStateEnum.Accepted:
                case DestinationDispatchStateEnum.Cancelled:
                case DestinationDispatchStateEnum.InProgress:
                    return "Active Requests";
                default:
                    return "Pending Requests";
            }
        }

        private class ItemViewHolder : Java.Lang.Object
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

        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView RequestState { get; set; }
            public TextView Optional1 { get; set; }
            public TextView Optional2 { get; set; }
        }
    }
}
