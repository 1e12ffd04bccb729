/*
 * Feeds an Android list view with tagged assets filtered by a case-insensitive name match, and
 * supplies first-letter sections for fast scrolling through ISectionIndexer. The constructor keeps
 * the full list and calls Filter with an empty string, which copies every asset into the filtered
 * list, rebuilds the letter index from it and notifies the view. Refresh and later Filter calls
 * take the same path. Counts, item lookups, row binding and section lookups all read the filtered
 * list and the index built from it, so they stay in step only while every change goes through
 * Filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class TaggedAssetsListAdapter : BaseAdapter<TaggedAssetDetailed>, ISectionIndexer
    {
        readonly BaseActivity _context;
        readonly TaggedAssetsFragment _fragmentContext;
        List<TaggedAssetDetailed> _list;
        List<TaggedAssetDetailed> _filteredList;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IPlatformUi _platformUi;
        private string[] _assetSections;
        private Java.Lang.Object[] _sectionsObjects;
        /// <summary>
        /// Maps an upper-cased first letter to the filtered position of the first asset that starts
        /// with it. Its key order, copied into _assetSections, sets the section numbers.
        /// </summary>
        private Dictionary<string, int> _alphaIndex;

        /// <summary>
        /// Resolved from the Unity container on first use and cached in the backing field.
        /// </summary>
        protected IUserProvider UserProvider =>
            _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        protected IOrganisationProvider OrganisationProvider =>
            _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());

        protected IPlatformUi PlatformUi =>
            _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public TaggedAssetsListAdapter(BaseActivity context, TaggedAssetsFragment fragmentContext, List<TaggedAssetDetailed> list)
        {
            _context = context;
            _fragmentContext = fragmentContext;
            _list = list;

            // Runs before the null check, so a null list still leaves an empty filtered list and
            // empty sections, and Count returns 0.
            Filter(string.Empty);
            
            if (_list == null)
            {
                // After the dialog is shown the constructor returns, and the adapter stays empty.
                // The dialog's callback logs an exception and signs the user out.
                PlatformUi.ShowInformation(fragmentContext, "Unable to load assets. Please log in again to reload the page.", "Error", () =>
                {
                    _context.LogExceptionAndSignOut(new UnableToLoadAssetException());
                });
                return;
            }
                
            _alphaIndex = new Dictionary<string, int>();
            
            for (var i = 0; i < _list.Count(); i++)
            {
                // The section key is the first character upper-cased, so "apple" and "Axe" both
                // fall under "A".
                var alpha = _list[i].Name.ElementAt(0).ToString().ToUpper();
                    
                if (!_alphaIndex.ContainsKey(alpha))
                {
                    _alphaIndex.Add(alpha, i);
                }
            }
                
            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);

            // need to convert `_assetSections` to extended Java object, `Java.Lang.Object` GetSections
            _sectionsObjects = new Java.Lang.Object[_assetSections.Length];
            _sectionsObjects = Array.ConvertAll(_assetSections, section => (Java.Lang.Object) section);
        }

        public override int Count => _filteredList.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override TaggedAssetDetailed this[int index] => _filteredList[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;

            var view = convertView;

            if (view != null)
            {
                // A recycled row carries its ViewHolder in Tag, so the inflate and FindViewById
                // calls run only for new rows.
                holder = view.Tag as ViewHolder;
            }

            if (holder == null)
            {
                holder = new ViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.TaggedAssetsListItem, parent, false);

                holder.Name = view.FindViewById<TextView>(Resource.Id.taggedAssetsLiName);
                holder.Type = view.FindViewById<TextView>(Resource.Id.taggedAssetsLiType);
                holder.StatusHumanized = view.FindViewById<TextView>(Resource.Id.taggedAssetsLiStatusHumanized);

                holder.Position = position;
                view.Tag = holder;
            }

            var element = this[position];
            holder.Name.Text = element.Name;
            holder.StatusHumanized.Text = element.TaggedAssetStatusHumanized;

            // Both branches set Visibility, because a recycled row may still be hidden from an
            // earlier asset that had no type. Gone also removes the row's space.
            if(!String.IsNullOrWhiteSpace(element.TagTypeName))
            {
                holder.Type.Visibility = ViewStates.Visible;
                holder.Type.Text = "Type: " + element.TagTypeName;
            }
            else
            {
                holder.Type.Visibility = ViewStates.Gone;
            }

            holder.Position = position;

            return view;
        }

        /// <summary>
        /// Replaces the source list and applies the given filter to it, rebuilding the sections.
        /// </summary>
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
             // Keeps the assets whose lower-cased name contains the lower-cased filter, so "PUMP"
             // matches "Water pump 2". A null filter throws once the list has items.
             _filteredList = _list?.Where(x => x.Name.ToLower().Contains(filter.ToLower())).ToList() ?? new List<TaggedAssetDetailed>();
             BuildSections();
             // Runs after BuildSections, so the redrawn list and the fast-scroll index describe
             // the same items.
             NotifyDataSetChanged();

        }

        private void BuildSections()
        {
            _alphaIndex = new Dictionary<string, int>();

            for (var i = 0; i < _filteredList.Count; i++)
            {
                var alpha = _filteredList[i].Name.ElementAt(0).ToString().ToUpper();

                if (!_alphaIndex.ContainsKey(alpha))
                {
                    _alphaIndex.Add(alpha, i);
                }
            }

            _assetSections = new string[_alphaIndex.Keys.Count];
            _alphaIndex.Keys.CopyTo(_assetSections, 0);
            _sectionsObjects = Array.ConvertAll(_assetSections, section => (Java.Lang.Object) section);
        }

        /// <summary>
        /// The section must lie between 0 and the section count minus one; otherwise the array
        /// lookup throws.
        /// </summary>
        public int GetPositionForSection(int section)
        {
            return _alphaIndex[_assetSections[section]];
        }

        /// <summary>
        /// Returns the last section whose start is at or before the position. With starts A→0, B→3
        /// and C→7, position 5 passes A and B and stops at C, giving 1. With no sections it returns
        /// 0.
        /// </summary>
        public int GetSectionForPosition(int position)
        {
            int prevSection = 0;
            for (int i = 0; i < _assetSections.Length; i++)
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

        /// <summary>
        /// Derives from Java.Lang.Object so that it can be stored in View.Tag.
        /// </summary>
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView Type { get; set; }
            public TextView StatusHumanized { get; set; }
            public ImageView StatusIcon { get; set; }
            public int Position { get; set; }
        }

    }
}
