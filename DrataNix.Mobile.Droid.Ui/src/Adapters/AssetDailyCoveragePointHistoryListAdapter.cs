/*
 * Shows trip marker point history entries in an Android list, sorted oldest first by their UTC
 * time. Each row shows the entry's local date and time and its title. Refresh replaces and
 * re-sorts the list, then asks the view to redraw.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.Views;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui.Model;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetDailyCoveragePointHistoryListAdapter : BaseAdapter<TripMarkerPointHistoryEntry>
    {
        private readonly BaseActivity _context;

        internal List<TripMarkerPointHistoryEntry> _pointHistoryList;

        public AssetDailyCoveragePointHistoryListAdapter(BaseActivity context, List<TripMarkerPointHistoryEntry> annotationEntries)
        {
            _context = context;
            // A null input leaves the list null, because the null-conditional chain stops at the
            // first null.
            _pointHistoryList = annotationEntries?.OrderBy(e => e.DateTimeUtc)?.ToList();
        }

        public override int Count { get { return _pointHistoryList.Count; } }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override TripMarkerPointHistoryEntry this[int index] { get { return _pointHistoryList[index]; } }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses the recycled row when Android passes one, and otherwise inflates a new row
            // without attaching it to the parent.
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.AssetDailyCoveragePointHistoryListItemLayout, parent, false);
            var taggedAsset = this[position];

            // Converts UTC to the device's local time. For example, 14:05 UTC on 3 March in a
            // UTC+1 zone shows as "3 Mar - 15:05" in an English culture.
            var date = taggedAsset.DateTimeUtc.ToLocalTime().ToString("d MMM - HH:mm");

            view.FindViewById<TextView>(Resource.Id.DateTextView).Text = date;
            view.FindViewById<TextView>(Resource.Id.TitleTextView).Text = taggedAsset.Title;
            return view;
        }

        public void Refresh(List<TripMarkerPointHistoryEntry> annotationEntries)
        {
            _pointHistoryList = annotationEntries?.OrderBy(e => e.DateTimeUtc)?.ToList();
            NotifyDataSetChanged();
        }

        public TripMarkerPointHistoryEntry ElementAt(int position)
        {
            return _pointHistoryList[position];
        }
    }
}
