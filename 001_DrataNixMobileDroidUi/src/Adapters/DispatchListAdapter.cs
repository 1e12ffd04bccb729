/*
 * Shows dispatch requests in a sticky-header list grouped into "Active Requests" and "Pending
 * Requests", with a section index for fast scrolling. Refresh hands the incoming requests to
 * SortDispatchList, which buckets them by the group name KeyNameLoader returns, orders groups by
 * first letter and each group newest first, then flattens them into _dispatchRequestList. Count,
 * the indexer, GetView, GetHeaderView, GetHeaderId and ElementAt read that flattened list, while
 * the section members read _sectionIndices and _sectionTitles built in the same pass. The
 * constructor calls Refresh, so all of these are set before the list view asks for anything.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Java.Lang;
using StickyListHeaders;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class DispatchListAdapter : BaseAdapter<DispatchRequest>, IStickyListHeadersAdapter, ISectionIndexer
    {
        private readonly BaseActivity _context;

        private List<DispatchRequest> _dispatchRequestList;

        /// <summary>
        /// For each group, the index in the list passed to SortDispatchList where that group's
        /// first request appeared; the first entry is 0 whenever that input is non-empty.
        /// </summary>
        private int[] _sectionIndices;
        /// <summary>
        /// Group names in display order, boxed as Java objects because the section indexer returns
        /// them through GetSections.
        /// </summary>
        private Java.Lang.Object[] _sectionTitles;

        /// <summary>
        /// Maps each group name to its requests; replaced on every sort so groups from an earlier
        /// list do not linger.
        /// </summary>
        private Dictionary<string, List<DispatchRequest>> _indexedDispatchRequests =
            new Dictionary<string, List<DispatchRequest>>();

        /// <summary>
        /// Resolved from the Unity container on first access and cached in the field below, so
        /// later reads skip the lookup.
        /// </summary>
        protected IDispatchProvider DispatchProvider => _dispatchProvider ?? (_dispatchProvider = Infrastructure.Unity.Container.Resolve<IDispatchProvider>());
        private IDispatchProvider _dispatchProvider;

        /// <summary>
        /// Same lazy resolve-and-cache pattern as DispatchProvider.
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
        private IPlatformUi _platformUi;

        public DispatchListAdapter(BaseActivity context, List<DispatchRequest> dispatchRequests)
        {
            _context = context;

            // Sorting here builds the flattened list and section arrays, which must exist before
            // Count or the indexer is read.
            Refresh(dispatchRequests);
        }

        public override int Count => _dispatchRequestList.Count;

        public override DispatchRequest this[int index] => _dispatchRequestList[index];

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holderItem = null;
            var itemView = convertView;
            var item = this[position];

            // A recycled row carries its ItemViewHolder in Tag; if the tag is missing or of
            // another type, a new row is inflated instead of reusing it.
            if (itemView != null)
            {
                holderItem = itemView.Tag as ItemViewHolder;
            }

            if (holderItem == null)
            {
                holderItem = new ItemViewHolder();

                itemView = _context.LayoutInflater.Inflate(Resource.Layout.list_item_dispatch, parent, false);

                holderItem.DispatchTitle = itemView.FindViewById<TextView>(Resource.Id.dispatch_title);
                holderItem.DispatchLocation = itemView.FindViewById<TextView>(Resource.Id.dispatch_location);
                holderItem.DispatchRequestTime = itemView.FindViewById<TextView>(Resource.Id.dispatch_request_time);
                holderItem.DispatchDescription = itemView.FindViewById<TextView>(Resource.Id.dispatch_description);
                holderItem.DispatchState = itemView.FindViewById<TextView>(Resource.Id.dispatch_state);
                holderItem.DispatchStateImage = itemView.FindViewById<ImageView>(Resource.Id.dispatch_state_img);
                holderItem.DispatchStateLayout = itemView.FindViewById<LinearLayout>(Resource.Id.dispatch_info_layout);

                itemView.Tag = holderItem;
            }
            
            // Every field is rewritten on each bind because a reused row still shows the previous
            // request's values. The date uses the current culture: full weekday, two-digit day,
            // full month name, then 24-hour time.
            holderItem.DispatchTitle.Text = item.Title.ToString();
            holderItem.DispatchLocation.Text = item.Location.ToString();
            holderItem.DispatchRequestTime.Text = item.DateTimeUtc.ToString("dddd dd MMMM - HH:mm");
            holderItem.DispatchDescription.Text = item.Description.ToString();

            // Cleared first so a state without its own label leaves no text from the row's
            // previous use.
            holderItem.DispatchState.Text = string.Empty;
            // Accepted and In Progress share the check icon, Cancelled gets the block icon, and
            // any other state hides the whole state layout. Icons are looked up by resource name
            // through GetIdentifier on every bind.
            switch (item.DispatchState)
            {
                case DestinationDispatchStateEnum.Accepted:
                    holderItem.DispatchState.Text = "Accepted";
                    holderItem.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, _context.Application.PackageName));
                    holderItem.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                case DestinationDispatchStateEnum.InProgress:
                    holderItem.DispatchState.Text = "In Progress";
                    holderItem.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_check_24dp", null, _context.Application.PackageName));
                    holderItem.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                case DestinationDispatchStateEnum.Cancelled:
                    holderItem.DispatchState.Text = "Cancelled";
                    holderItem.DispatchStateImage.SetImageResource(_context.Resources.GetIdentifier("drawable/ic_block_24dp", null, _context.Application.PackageName));
                    holderItem.DispatchStateLayout.Visibility = ViewStates.Visible;
                    break;

                default:
                    holderItem.DispatchStateLayout.Visibility = ViewStates.Gone;
                    break;
            }

            return itemView;
        }

        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holderHeader;

            // Unlike GetView, a recycled header is assumed to carry a HeaderViewHolder in its Tag
            // and is cast directly.
            if (convertView == null)
            {
                holderHeader = new HeaderViewHolder();

                convertView = (_context).LayoutInflater.Inflate(Resource.Layout.list_item_dispatch_header, parent, false);

                holderHeader.RequestState = convertView.FindViewById<TextView>(Resource.Id.request_state);

                convertView.Tag = holderHeader;
            }
            else
            {
                holderHeader = (HeaderViewHolder)convertView.Tag;
            }

            var state = _dispatchRequestList[position].DispatchState;
            holderHeader.RequestState.Text = KeyNameLoader(state);

            return convertView;
        }

        /// <summary>
        /// The id is the hash of the group name, so every request in the same group gets the same
        /// header id and the sticky list draws one header per run of equal ids.
        /// </summary>
        public long GetHeaderId(int position)
        {
            var state = _dispatchRequestList[position].DispatchState;
            return KeyNameLoader(state).GetHashCode();
        }

        /// <summary>
        /// Out-of-range sections are clamped to the nearest valid one: with indices [0, 3], section
        /// 5 becomes 1 and returns 3, and section -1 becomes 0 and returns 0. With no sections it
        /// returns position 0.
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
        /// Finds the first section start greater than the position and returns the section before
        /// it: with indices [0, 3], position 2 stops at i = 1 and returns 0, while position 5 runs
        /// past the end and returns 1. With no sections it returns -1.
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
        /// Sorts dispatch list. Groups are ordered alphabetically. 'Active Requests' first in the list.
        /// </summary>
        private void SortDispatchList(IReadOnlyList<DispatchRequest> dispatchRequests)
        {
            var sectionIndexList = new List<int>();
            // Both collections are replaced rather than cleared, so a new sort never mixes with
            // the previous one's requests.
            _indexedDispatchRequests = new Dictionary<string, List<DispatchRequest>>();
            _dispatchRequestList = new List<DispatchRequest>();

            for (int i = 0; i < dispatchRequests.Count; i++)
            {
                // A request's group depends only on its state, via KeyNameLoader.
                var key = KeyNameLoader(dispatchRequests[i].DispatchState);

                if (_indexedDispatchRequests.ContainsKey(key))
                {
                    _indexedDispatchRequests[key].Add(dispatchRequests[i]);
                }
                else
                {
                    _indexedDispatchRequests.Add(key,
                        new List<DispatchRequest>() {dispatchRequests[i]});

                    // Records i only when a key is seen for the first time, so the array holds one
                    // entry per group in order of first appearance in the input.
                    sectionIndexList.Add(i);
                }
            }

            _sectionIndices = sectionIndexList.ToArray();

            //orders section alphabetically
            var sections = _indexedDispatchRequests.Keys.OrderBy(k => k.First()).ToArray();
            // Groups are ordered by the first character of their name only, so "Active Requests"
            // ('A') comes before "Pending Requests" ('P'); names sharing a first letter would keep
            // their relative order from the key collection, since OrderBy is stable.
            _sectionTitles = System.Array.ConvertAll(sections, k => (Java.Lang.Object) k);

            // Each group is sorted newest first by DateTimeUtc and appended in section order, so
            // the flattened list runs through all of one group before the next begins.
            foreach (var key in sections)
            {
                //orders section items by date descending
                _indexedDispatchRequests[key] = _indexedDispatchRequests[key]
                    .OrderByDescending(d => d.DateTimeUtc).ToList();

                _dispatchRequestList.AddRange(_indexedDispatchRequests[key]);
            }
        }

        /// <summary>
        /// Decides in which group dispatch request is listed.
        /// </summary>
        /// <param name="state"> DestinationDispatchState of dispatch request </param>
        private string KeyNameLoader(DestinationDispatchStateEnum state)
        {
            // Accepted, InProgress and Cancelled all count as active; every other state value
            // falls into the pending group.
            switch (state)
            {
                case DestinationDispatchStateEnum.Accepted:
                case DestinationDispatchStateEnum.InProgress:
                case DestinationDispatchStateEnum.Cancelled:
                    return "Active Requests";

                default:
                    return "Pending Requests";
            }
        }

        /// <summary>
        /// Class contains the available items when requests are listed.
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// Caches a row's views so a recycled row skips the FindViewById lookups; the class
            /// derives from Java.Lang.Object so it can be stored in View.Tag.
            /// </summary>
            public TextView DispatchTitle { get; set; }
            public TextView DispatchLocation { get; set; }
            public TextView DispatchRequestTime { get; set; }
            public TextView DispatchDescription { get; set; }
            public TextView DispatchState { get; set; }
            public ImageView DispatchStateImage { get; set; }
            public LinearLayout DispatchStateLayout { get; set; }
        }

        /// <summary>
        /// Class contains the available items when requests' head items are listed.
        /// </summary>
        private class HeaderViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// The single cached label of a header row, stored in Tag by GetHeaderView.
            /// </summary>
            public TextView RequestState { get; set; }
        }
    }
}
