/*
 * Shows tagged assets in a list that can be filtered by name and fast-scrolled by first letter.
 * _list holds every asset. Filter builds _filteredList from it, rebuilds the letter index and
 * redraws, and all counts, rows and section lookups read the filtered list. The constructor
 * filters with an empty string so that everything shows. A null list gives an empty view plus an
 * error dialog whose callback logs the error and signs out. Refresh needs the current filter text,
 * because it reapplies that filter to the new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.Views;
using Android.Content;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class TaggedAssetsListAdapter : BaseAdapter<TaggedAssetDetailed>, ISectionIndexer
    {
        private readonly BaseActivity _context;
        private readonly TaggedAssetsFragment _fragmentContext;
        private List<TaggedAssetDetailed> _list;
        private List<TaggedAssetDetailed> _filteredList;
        private Core.Providers.Interface.IUserProvider _userProvider;
        private Core.Providers.Interface.IOrganisationProvider _organisationProvider;
        private IPlatformUi _platformUi;

        private string[] _assetSections;
        private Java.Lang.Object[] _sectionsObjects;
        private Dictionary<string, int> _alphaIndex;

        /// <summary>
        /// Each provider is resolved from the Unity container on first use and cached.
        /// </summary>
        protected Core.Providers.Interface.IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IUserProvider>());
        protected Core.Providers.Interface.IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IOrganisationProvider>());
        protected IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public TaggedAssetsListAdapter(BaseActivity context, TaggedAssetsFragment fragmentContext, List<TaggedAssetDetailed> list)
        {
            _context = context;
            _fragmentContext = fragmentContext;
            _list = list;

            // Runs before the null check so that _filteredList is never null and Count works even
            // when loading failed.
            Filter(string.Empty);

            if (_list == null)
            {
                // Returning here leaves an empty adapter. The sign-out runs only from the dialog's
                // callback.
                PlatformUi.ShowInformation(fragmentContext, "Unable to load assets. Please log in again to reload the page.", "Error", () => { _context.LogExceptionAndSignOut(new Core.Infrastructure.UnableToLoadAssetException()); });
                return;
            }
        }

        // Because FindViewById calls are expensive, smooth scrolling can be achieved by avoiding FindViewById calls
        // when the View is rebuilt after it was at first created - as is the case with scrolling
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView Type { get; set; }
            public TextView StatusHumanized { get; set; }
            public ImageView StatusIcon { get; set; }
            public int Position { get; set; }
        }

        public override int Count { get { return _filteredList.Count; } }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override TaggedAssetDetailed this[int index] { get { return _filteredList[index]; } }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;

            var view = convertView;
            if (view != null)
            {
                holder = view.Tag as ViewHolder;
            }

            // A recycled row that has no ViewHolder tag is replaced by a newly inflated row.
            if (holder == null)
            {
                holder = new ViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.TaggedAssetsListItemLayout, parent, false);
                holder.Name = view.FindViewById<TextView>(Resource.Id.TaggedAssetNameTextView);
                holder.Type = view.FindViewById<TextView>(Resource.Id.AssetTagTypeNameTextView);
                holder.StatusHumanized = view.FindViewById<TextView>(Resource.Id.TaggedAssetStatusHumanizedTextView);
                holder.Position = position;
                view.Tag = holder;
            }

            var taggedAsset = this[position];

            holder.Name.Text = taggedAsset.Name;
            holder.StatusHumanized.Text = taggedAsset.TaggedAssetStatusHumanized;

            if (!string.IsNullOrWhiteSpace(taggedAsset.TagTypeName))
            {
                holder.Type.Visibility = ViewStates.Visible;
                holder.Type.Text = "Type: " + taggedAsset.TagTypeName;
            }
            else
            {
                // Gone rather than Invisible, so the row collapses the empty type line. A recycled
                // row is made Visible again above when the next asset has a type.
                holder.Type.Visibility = ViewStates.Gone;
            }

            holder.Position = position;

            return view;
        }

        public void Refresh(List<TaggedAssetDetailed> list, string filter)
        {
            _list = list;
            Filter(filter);
        }

        public TaggedAssetDetailed ElementAt(int position)
        {
            return _filteredList[position];
        }

        public void Filter(string filter)
        {
            // Keeps assets whose Name contains the filter, ignoring case, so "ca" keeps both
            // "Truck CA-1" and "Carrier". An empty filter keeps every asset.
            _filteredList = (_list ?? new List<TaggedAssetDetailed>()).Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList();
            BuildIndex();
            NotifyDataSetChanged();
        }

        private void BuildIndex()
        {
            // Maps each upper-cased first letter to the index of the first filtered asset that
            // starts with it. For example, Anchor, axle and Bolt give A→0 and B→2.
            _alphaIndex = new Dictionary<string, int>();
            for (var i = 0; i < _filteredList.Count; i++)
            {
                var index = _filteredList[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(index))
                {
                    _alphaIndex.Add(index, i);
                }
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            // Sections are wrapped as Java objects because ISectionIndexer hands them to Android's
            // fast-scroll indexer.
            _sectionsObjects = Array.ConvertAll(_assetSections, section => (Java.Lang.Object)section);
        }

        public int GetPositionForSection(int section)
        {
            // A section number maps to its letter and then to the first row that starts with that
            // letter.
            return _alphaIndex[_assetSections[section]];
        }

        public int GetSectionForPosition(int position)
        {
            // Walks the sections until one starts after the given row and returns the one before
            // it. With sections starting at rows 0 and 2, row 1 gives section 0 and row 3 gives
            // section 1.
            var prevSection = 0;
            for (var i = 0; i < _assetSections.Length; i++)
            {
                if (GetPositionForSection(i) > position)
                {
                    break;
                }
                prevSection = i;
            }
            return prevSection;
        }

        public Java.Lang.Object[] GetSections()
        {
            return _sectionsObjects;
        }
    }
}
