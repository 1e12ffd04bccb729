/*
 * Binds a list of key/value string pairs to rows of an Android list, showing each key as a unit
 * name and each value beside it. Callers pass a list at construction and replace it through
 * Refresh, which swaps the reference and tells the list view to redraw; Count, the indexer and
 * GetView all read whichever list is current.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetInputsListAdapter : BaseAdapter<KeyValuePair<string, string>>
    {
        private readonly BaseActivity _context;
        /// <summary>
        /// Read directly by Count, the indexer and GetView, so assigning it without calling
        /// NotifyDataSetChanged leaves the list view showing stale rows.
        /// </summary>
        internal List<KeyValuePair<string, string>> List;

        public AssetInputsListAdapter(BaseActivity context, List<KeyValuePair<string, string>> list)
        {
            _context = context;
            List = list;
        }

        public override int Count
        {
            get { return List.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override KeyValuePair<string, string> this[int index]
        {
            get { return List[index]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? (_context).LayoutInflater.Inflate(Resource.Layout.list_item_asset_info, parent, false);
            var info = this[position];

            view.FindViewById<TextView>(Resource.Id.asset_unit_name).Text = info.Key;
            view.FindViewById<TextView>(Resource.Id.asset_unit_value).Text = info.Value;

            return view;
        }

        public void Refresh(List<KeyValuePair<string, string>> list)
        {
            List = list;
            NotifyDataSetChanged();
        }
    }
}
