/*
 * Lists organisations by name and narrows the list with a case-insensitive substring filter. The
 * full list is kept unchanged, and every position refers to the filtered copy, which Filter
 * rebuilds.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using Android.Content;
using System.Linq;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class OrganisationsListAdapter : BaseAdapter<Organisation>
    {
        private readonly BaseActivity _context;
        private readonly List<Organisation> _list;
        private List<Organisation> _filteredList;

        public OrganisationsListAdapter(BaseActivity context, List<Organisation> list)
        {
            _context = context;
            _list = list;
            // An empty filter matches every name, so the filtered list starts as a copy of the
            // full list.
            Filter(string.Empty);
        }

        public void Filter(string filter)
        {
            // Both sides are lowercased, so "ACME" matches the filter "cm". The result is a new
            // list, then the view redraws.
            _filteredList = _list.Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList();
            NotifyDataSetChanged();
        }

        public Organisation ElementAt(int position)
        {
            return _filteredList[position];
        }

        public override int Count => _filteredList.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Organisation this[int index] => _filteredList[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses any convertView as it is, because each row only sets the organisation name.
            View view = convertView ?? ((Android.App.Activity)_context).LayoutInflater.Inflate(Resource.Layout.OrganisationItemLayout, parent, false);
            var org = this[position];
            view.FindViewById<TextView>(Resource.Id.OrganisationName).Text = org.Name;
            return view;
        }
    }
}
