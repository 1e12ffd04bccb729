/*
 * Binds a list of string key/value pairs to an Android list view, showing each pair's key and
 * value in two text views of a row layout. A recycled row is reused when Android passes one back.
 * Refresh swaps the whole backing list and asks the view to redraw. Position doubles as the item
 * id.
 */
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetInputsListAdapter: BaseAdapter<KeyValuePair<string,string>>
    {

        private readonly BaseActivity _context;
        internal List<KeyValuePair<string, string>> List;

        public AssetInputsListAdapter(BaseActivity context, List<KeyValuePair<string,string>> list)
        {
            this._context = context;
            this.List = list;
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
            // A recycled row is reused as is because both text views are overwritten below; a new
            // row is inflated without attaching it to parent.
            var view = convertView ?? ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.InputValueLayout, parent, false);

            var input = this[position];

            //populate holder's views
            view.FindViewById<TextView>(Resource.Id.assetItem_assetName).Text = input.Key;
            view.FindViewById<TextView>(Resource.Id.AssetItem_status).Text = input.Value;

            return view;
        }

        public void Refresh(List<KeyValuePair<string, string>> list)
        {
            // The adapter keeps the caller's list object itself, so Count and the indexer read
            // that list directly from now on.
            List = list;
            NotifyDataSetChanged();
        }

        public KeyValuePair<string, string> ElementAt(int position)
        {
            return List[position];
        }
    }
}
