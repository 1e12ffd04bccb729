/*
 * Lists organisations by name and narrows them with a case-insensitive text filter. The full list
 * is kept unchanged while Filter rebuilds a separate filtered list that Count, the indexer,
 * ElementAt and GetView all read, so positions refer to filtered rows. The constructor runs Filter
 * with an empty string, which every name contains, so the filtered list exists before the first
 * bind.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;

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
            Filter(string.Empty);
        }

        public void Filter(string filter)
        {
            // Both sides are lower-cased before Contains, so "ab" matches "Cabin"; each call
            // starts again from the full list, so widening the filter brings back rows an earlier
            // filter removed.
            _filteredList = _list.Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList();
            NotifyDataSetChanged();
        }

        public Organisation ElementAt(int position)
        {
            return _filteredList[position];
        }

        public override int Count
        {
            get { return _filteredList.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Organisation this[int index]
        {
            get { return _filteredList[index]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? (_context).LayoutInflater.Inflate(Resource.Layout.list_item_organisation, parent, false);
            var organisation = this[position];

            view.FindViewById<TextView>(Resource.Id.org_name).Text = organisation.Name;

            return view;
        }
    }
}
