/*
 * Lists organisations by name, with a case-insensitive substring filter. Filter rebuilds
 * _filteredList from the full list and notifies the view, and Count, the indexer, ElementAt and
 * GetView all read that filtered copy.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Util;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class OrganisationsListAdapter : BaseAdapter<Organisation>
    {
        private readonly BaseActivity _context;

        public OrganisationsListAdapter(BaseActivity context, List<Organisation> list)
        {
            _context = context;
            _list = list;
            // Filtering with an empty string keeps every organisation, because every name contains
            // it. This also fills _filteredList before Count is read.
            Filter(string.Empty);
        }

        private readonly List<Organisation> _list;

        private List<Organisation> _filteredList;

        public void Filter(string filter)
        {
            // Lower-cases both sides, so "ACME" matches the filter "acme".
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
            // Reuses convertView when given and looks up the name label again on every bind, since
            // no holder is stored in Tag.
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.organisation_list_item, parent, false);

            var organisation = this[position];
            var holder = new
            {
                Name = view.FindViewById<TextView>(Resource.Id.nameLabel)
            };

            holder.Name.Text = organisation.Name;

            return view;
        }
    }
}
