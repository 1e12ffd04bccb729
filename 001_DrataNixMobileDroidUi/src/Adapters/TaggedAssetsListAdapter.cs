/*
 * Backs a searchable list of tagged assets with a fast-scroll letter index. The full list is kept,
 * and Filter derives a filtered copy from it on each call; Count, the indexer, GetView and
 * ElementAt all read that filtered copy. Every time the filter changes, the section index is
 * rebuilt from the filtered items and the view is notified. A null list at construction shows an
 * error whose dismissal logs an exception and signs the user out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class TaggedAssetsListAdapter : BaseAdapter<TaggedAssetDetailed>, ISectionIndexer
    {
        private readonly BaseActivity _context;
        private readonly TaggedAssetsFragment _fragmentContext;

        private List<TaggedAssetDetailed> _list;
        private List<TaggedAssetDetailed> _filteredList;
        
        private IUserProvider _userProvider;
        /// <summary>
        /// Providers are resolved from the Unity container on first access and cached in their
        /// backing fields.
        /// </summary>
        protected IUserProvider UserProvider =>
            _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
        
        private IOrganisationProvider _organisationProvider;
        protected IOrganisationProvider OrganisationProvider =>
            _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());
        
        private IPlatformUi _platformUi;
        protected IPlatformUi PlatformUi =>
            _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        private string[] _assetSections;
        private Java.Lang.Object[] _sectionsObjects;
        
        /// <summary>
        /// Maps each upper-cased first letter to the position of the first item starting with it.
        /// </summary>
        private Dictionary<string, int> _alphaIndex;
        
        public TaggedAssetsListAdapter(BaseActivity context, TaggedAssetsFragment fragmentContext,
            List<TaggedAssetDetailed> list)
        {
            _context = context;
            _fragmentContext = fragmentContext;
            _list = list;
            // Runs before the null check because Filter treats a null list as empty, so Count is
            // valid even when loading failed.
            Filter(string.Empty);

            if (_list == null)
            {
                PlatformUi.ShowInformation(
                    fragmentContext,
                    "Unable to load assets. Please log in again to reload the page.",
                    "Error",
                    () => { _context.LogExceptionAndSignOut(new UnableToLoadAssetException()); });
            }
            else
            {
                // Builds the letter index for the unfiltered list; the Filter call above has
                // already built the same index from the filtered list.
                _alphaIndex = new Dictionary<string, int>();

                for (var i = 0; i < _list.Count(); i++)
                {
                    var name = _list[i].Name.ElementAt(0).ToString().ToUpper();
                    if (!_alphaIndex.ContainsKey(name))
                    {
                        _alphaIndex.Add(name, i);
                    }
                }

                _assetSections = new string[_alphaIndex.Keys.Count];
                _alphaIndex.Keys.CopyTo(_assetSections, 0);
                _sectionsObjects = new Java.Lang.Object[_assetSections.Length];
                _sectionsObjects = Array.ConvertAll<string, Java.Lang.Object>(_assetSections, section => section);
            }
        }

        public override int Count => _filteredList.Count;

        public override long GetItemId(int position) { return position; }

        public override TaggedAssetDetailed this[int index] => _filteredList[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Recycled rows carry their ViewHolder in Tag, so the view lookups run only when a new
            // row is inflated.
            var holder = convertView?.Tag as ViewHolder;

            if (holder == null)
            {
                holder = new ViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.listitem_tagged_assets, parent, false);
                holder.Name = convertView.FindViewById<TextView>(Resource.Id.tagged_assets_name);
                holder.Type = convertView.FindViewById<TextView>(Resource.Id.tagged_assets_type);
                holder.StatusHumanized = convertView.FindViewById<TextView>(Resource.Id.tagged_assets_status);
                holder.Position = position;
                convertView.Tag = holder;
            }

            var item = this[position];
            holder.Name.Text = item.Name;
            holder.StatusHumanized.Text = item.TaggedAssetStatusHumanized;
            // The type line is hidden when there is no tag type name, which collapses its space in
            // recycled rows.
            if (!string.IsNullOrWhiteSpace(item.TagTypeName))
            {
                holder.Type.Visibility = ViewStates.Visible;
                holder.Type.Text = "Type: " + item.TagTypeName;
            }
            else
            {
                holder.Type.Visibility = ViewStates.Gone;
            }

            holder.Position = position;
            return convertView;
        }

        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView Type { get; set; }
            public TextView StatusHumanized { get; set; }
            public ImageView StatusIcon { get; set; }
            public int Position { get; set; }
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

        /// <summary>
        /// Case-insensitive substring match on Name. An empty filter keeps every item, for example
        /// "" leaves all assets and "pump" keeps "Water Pump 2".
        /// </summary>
        public void Filter(string filter)
        {
            _filteredList = (_list ?? new List<TaggedAssetDetailed>()).Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList();
            BuildSectionIndex();
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Positions refer to the filtered list, so the fast-scroll index always matches the rows
        /// currently shown.
        /// </summary>
        private void BuildSectionIndex()
        {
            _alphaIndex = new Dictionary<string, int>();
            for (var i = 0; i < _filteredList.Count; i++)
            {
                var name = _filteredList[i].Name.ElementAt(0).ToString().ToUpper();
                if (!_alphaIndex.ContainsKey(name))
                {
                    _alphaIndex.Add(name, i);
                }
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = Array.ConvertAll<string, Java.Lang.Object>(_assetSections, section => section);
        }

        public int GetPositionForSection(int section)
        {
            // Returns the first filtered position for the section's letter. For example, if the
            // letters seen are A at 0 and B at 3, section 1 returns 3.
            return _alphaIndex[_assetSections[section]];
        }

        /// <summary>
        /// Walks the sections until one starts after the position and returns the last one that did
        /// not. With A at 0, B at 3 and C at 7, position 5 returns 1.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            var prevSection = 0;
            for (var i = 0; i < _assetSections.Length; i++)
            {
                if (GetPositionForSection(i) > position)
                    break;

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
