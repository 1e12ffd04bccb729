/*
 * Binds a list of string key-value pairs to an Android list view, showing each key and value in
 * two text views of one row layout; Refresh replaces the whole list and tells the view to redraw.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetInputsListAdapter : BaseAdapter<KeyValuePair<string, string>>
    {
        private readonly BaseActivity _context;

        /// <summary>
        /// Holds the caller's list itself, so later changes made through either reference show up
        /// here.
        /// </summary>
        internal List<KeyValuePair<string, string>> List;

        public AssetInputsListAdapter(BaseActivity context, List<KeyValuePair<string, string>> list)
        {
            _context = context;
            List = list;
        }

        public override int Count => List.Count;

        public override long GetItemId(int position)
        {
            // The row's position serves as its id, so an id follows the position, not the pair.
            return position;
        }

        public override KeyValuePair<string, string> this[int index] => List[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused, so a new layout is inflated only when none is passed in.
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.LayoutListViewAssetInputs, parent, false);

            var item = this[position];
            view.FindViewById<TextView>(Resource.Id.input_name).Text = item.Key;
            view.FindViewById<TextView>(Resource.Id.input_value).Text = item.Value;

            return view;
        }

        public void Refresh(List<KeyValuePair<string, string>> list)
        {
            List = list;
            // Without this call the list view keeps drawing rows from the old list.
            NotifyDataSetChanged();
        }

        public KeyValuePair<string, string> ElementAt(int position)
        {
            return List[position];
        }
    }
}
