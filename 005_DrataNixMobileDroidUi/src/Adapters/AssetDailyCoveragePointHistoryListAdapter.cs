/*
 * Shows point history entries in an Android list, sorted oldest first by their UTC time. The
 * constructor and Refresh both replace the backing list with a sorted copy, and Refresh then tells
 * the list view to rebuild its rows through GetView.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using Android.Text;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui.Model;
using System.Linq;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetDailyCoveragePointHistoryListAdapter : BaseAdapter<TripMarkerPointHistoryEntry>
    {
        readonly BaseActivity _context;
        internal List<TripMarkerPointHistoryEntry> _pointHistoryList;

        public AssetDailyCoveragePointHistoryListAdapter(BaseActivity context, List<TripMarkerPointHistoryEntry> annotationEntries)
        {
            _context = context;
            // Sorting by DateTimeUtc ascending puts the earliest entry at position 0, and ToList
            // builds a separate list, so later changes to the caller's list do not reorder the
            // rows.
            _pointHistoryList = annotationEntries?.OrderBy(e => e.DateTimeUtc)?.ToList();
        }

        public override int Count => _pointHistoryList.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override TripMarkerPointHistoryEntry this[int index] => _pointHistoryList[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.AssetDailyCoverageHistoricalAnnotationPointHistoryListItem, parent, false);
            var element = this[position];

            // The UTC time is converted to device local time before formatting, so an entry at
            // 14:07 local time on 5 March reads "5 Mar - 14:07".
            view.FindViewById<TextView>(Resource.Id.AssetDailyCoverageHistoricalAnnotationPointHistoryListItemDateText).Text = element.DateTimeUtc.ToLocalTime().ToString("d MMM - HH:mm");
            view.FindViewById<TextView>(Resource.Id.AssetDailyCoverageHistoricalAnnotationPointHistoryListItemTitle).Text = element.Title;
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
