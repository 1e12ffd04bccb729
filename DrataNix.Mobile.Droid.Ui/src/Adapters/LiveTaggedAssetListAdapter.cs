namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;
    using Android.Views;
    using Android.Widget;
    using Java.Lang;
    using Android.Runtime;
    using StickyListHeaders;
    using DrataNix.Api.Model;
    using DrataNix.Api.Model.v2;
    using DrataNix.Mobile.Core.Model;
    using DrataNix.Mobile.Droid.Ui.Infrastructure;
    using TaggedAssetDetailed = DrataNix.Api.Model.v2.TaggedAssetDetailed;

    /// <summary>
    /// List adapter for tagged assets, gateways and geofences
    /// </summary>
    public class LiveTaggedAssetListAdapter : BaseAdapter<object>, IStickyListHeadersAdapter
    {
        /// <summary>
        /// BaseActivity
        /// </summary>
        private readonly BaseActivity _context;
        
        /// <summary>
        /// SelectionIndices
        /// </summary>
        private int[] _sectionIndices;

        /// <summary>
        /// SelectionCategory
        /// </summary>
        private Java.Lang.Object[] _sectionCategory;

        /// <summary>
        /// List of tagged assets
        /// </summary>
        private List<object> _combinedList = new List<object>();

        /// <summary>
        /// Filtered list of tagged assets
        /// </summary>
        private List<object> _filteredList = new List<object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveTaggedAssetListAdapter"/> class.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="taggedAssets"></param>
        public LiveTaggedAssetListAdapter(BaseActivity context, List<TaggedAssetDetailed> taggedAssets)
        {
            // Gateways are derived from the tagged assets, one per distinct gateway name, and are
            // listed as their own section.
            _combinedList.Clear();
            _context = context;

            _combinedList.AddRange(taggedAssets);
            _combinedList.AddRange(PopulateGateways(taggedAssets));

            _combinedList = SortList(_combinedList);
            // An empty filter matches nothing, so a new adapter shows no rows until a non-blank
            // filter is applied.
            Filter(string.Empty);
        }

        /// <summary>
        /// Gets the number of filtered items
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public override int Count => _filteredList.Count;

        /// <summary>
        /// Gets the item identifier.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>
        /// position.
        /// </returns>
        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Gets the item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public override object this[int index] => _filteredList[index];

        /// <summary>
        /// Gets a view that displays the data at the specified position in the data set.
        /// </summary>
        /// <param name="position">The position of the item within the adapter's data set of the item whose view we want.</param>
        /// <param name="convertView">The old view to reuse, if possible. Note: You should check that this view is non-null and of an appropriate type before using.</param>
        /// <param name="parent">The parent that this view will eventually be attached to.</param>
        /// <returns>
        /// A View corresponding to the data at the specified position.
        /// </returns>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var view = convertView; // re-use an existing view, if one is available
            var item = this[position];

            if (view != null)
            {
                holder = view.Tag as ItemViewHolder;
            }

            // or create a new one
            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.generic_search_result_row, parent, false);
                holder.SearchResult = view.FindViewById<TextView>(Resource.Id.txt_search_result);
                view.Tag = holder;
            }

            if (item is TaggedAssetDetailed asset)
            {
                holder.SearchResult.Text = asset.Name;
            }
            else if (item is GeoFence fence)
            {
                holder.SearchResult.Text = fence.Name;
            }
            else if (item is TaggedAssetGateway gateway)
            {
                holder.SearchResult.Text = gateway.GatewayName;
            }

            return view;
        }

        /// <summary>
        /// Search tagged asset list items
        /// </summary>
        /// <param name="filter">Tagged asset list filter value</param>
        /// <param name="hasGeoFences">Whether geofences are searched too</param>
        public void Filter(string filter, bool hasGeoFences = false)
        {
            _filteredList.Clear();
            for (int i = 0; i < _combinedList.Count; i++)
            {
                // A blank or whitespace filter skips every item, leaving the filtered list empty.
                if (string.IsNullOrWhiteSpace(filter))
                {
                    continue;
                }

                // Tagged assets and gateways are always searched, while geofences are searched
                // only when hasGeoFences is set. Matching is case-insensitive.
                if (_combinedList[i] is TaggedAssetDetailed asset)
                {
                    if (asset.Name.ToLower().Contains(filter.ToLower()))
                    {
                        _filteredList.Add(asset);
                    }
                }
                else if (_combinedList[i] is TaggedAssetGateway gateway)
                {
                    if (gateway.GatewayName.ToLower().Contains(filter.ToLower()))
                    {
                        _filteredList.Add(gateway);
                    }
                }
                else if (hasGeoFences)
                {
                    if (_combinedList[i] is GeoFence fence && fence.Name.ToLower().Contains(filter.ToLower()))
                    {
                        _filteredList.Add(fence);
                    }
                }
            }

            // Sorting the filtered list also rebuilds the section arrays, so they describe the
            // visible rows.
            _filteredList = SortList(_filteredList);

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Refresh the LiveTaggedAssetList
        /// </summary>
        /// <param name="taggedAssets"></param>
        /// <param name="filter"></param>
        /// <param name="geoFences"></param>
        public void Refresh(List<TaggedAssetDetailed> taggedAssets, string filter, List<GeoFence> geoFences = null)
        {
            _combinedList.Clear();

            if (taggedAssets?.Count > 0)
            {
                _combinedList.AddRange(taggedAssets);
                // Gateways are rebuilt from the new asset list each time. With no assets, there
                // are no gateways either.
                _combinedList.AddRange(PopulateGateways(taggedAssets));
            }

            if (geoFences?.Count > 0)
            {
                _combinedList.AddRange(geoFences);
            }

            _combinedList = SortList(_combinedList);
            // Geofences become searchable only when the list holds at least one geofence. Null and
            // empty lists both leave them out.
            Filter(filter, geoFences?.Count > 0);

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Gets the <see cref="object" /> at the specified position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>
        /// The object
        /// </returns>
        public object ElementAt(int position)
        {
            return _filteredList[position];
        }

        /// <summary>
        /// Return the header id
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public long GetHeaderId(int position)
        {
            // All rows of one type share the hash of their category label, which is stable within
            // a process and gives them one header. Rows of any other type get 0.
            var headerId = 0;

            if (_filteredList[position] is TaggedAssetDetailed)
            {
                headerId = "Tagged Assets".GetHashCode();
            }
            else if (_filteredList[position] is TaggedAssetGateway)
            {
                headerId = "Gateways".GetHashCode();
            }
            else if (_filteredList[position] is GeoFence)
            {
                headerId = "Geofences".GetHashCode();
            }

            return headerId;
        }

        /// <summary>
        /// Return the header view
        /// </summary>
        /// <param name="position"></param>
        /// <param name="convertView"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;
            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.generic_change_api_header_row, parent, false);
                holder.Category = convertView.FindViewById<TextView>(Resource.Id.txt_setting_category);
                convertView.Tag = holder;
            }
            else
            {
                // This assumes every recycled header view came from this method and so carries a
                // HeaderViewHolder.
                holder = (HeaderViewHolder)convertView.Tag;
            }

            if (_filteredList[position] is TaggedAssetDetailed)
            {
                holder.Category.Text = "Tagged Assets";
            }
            else if (_filteredList[position] is TaggedAssetGateway)
            {
                holder.Category.Text = "Gateways";
            }
            else if (_filteredList[position] is GeoFence)
            {
                holder.Category.Text = "Geofences";
            }

            return convertView;
        }

        /// <summary>
        /// Get the position in the sorted section
        /// </summary>
        /// <param name="sectionIndex">Index of the section.</param>
        /// <returns></returns>
        public int GetPositionForSection(int sectionIndex)
        {
            // No sections gives 0. An out-of-range index is clamped, so with 3 sections an index
            // of 7 returns the start of the last one.
            if (_sectionIndices.Length == 0)
                return 0;

            if (sectionIndex >= _sectionIndices.Length)
            {
                sectionIndex = _sectionIndices.Length - 1;
            }
            else if (sectionIndex < 0)
            {
                sectionIndex = 0;
            }

            return _sectionIndices[sectionIndex];
        }

        /// <summary>
        /// Get the section in the sorted section
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public int GetSectionForPosition(int position)
        {
            // Returns the section before the first start that lies past the position. With starts
            // {0, 4, 6}, position 5 gives 1. A position before the first start gives -1.
            for (var i = 0; i < _sectionIndices.Length; i++)
            {
                if (position < _sectionIndices[i])
                {
                    return i - 1;
                }
            }

            return _sectionIndices.Length - 1;
        }

        /// <summary>
        /// Get the sections as an object array
        /// </summary>
        /// <returns></returns>
        public Java.Lang.Object[] GetSections()
        {
            return _sectionCategory;
        }

        /// <summary>
        /// Sort the asset list into category
        /// </summary>
        /// <param name="objectList"></param>
        /// <returns></returns>
        private List<object> SortList(IReadOnlyList<object> objectList)
        {
            // Groups items into "Tagged Assets", "Gateways" and "Geofences", keeping their
            // relative order within each group. Items of any other type are dropped. Section names
            // and list order both come from the same key array.
            var categoryDictionary = new Dictionary<string, List<object>>();
            var sectionIndexList = new List<int>();
            for (var i = 0; i < objectList.Count; i++)
            {
                var category = string.Empty;

                if (objectList[i] is TaggedAssetDetailed)
                {
                    category = "Tagged Assets";
                }
                else if (objectList[i] is TaggedAssetGateway)
                {
                    category = "Gateways";
                }
                else if (objectList[i] is GeoFence)
                {
                    category = "Geofences";
                }

                if (!string.IsNullOrWhiteSpace(category))
                {
                    if (categoryDictionary.ContainsKey(category))
                    {
                        categoryDictionary[category].Add(objectList[i]);
                    }
                    else
                    {
                        categoryDictionary.Add(category, new List<object> { objectList[i] });
                        // This records the index in the input list, not in the grouped output. For
                        // [Gateway, Asset, Gateway] the indices are {0, 1}, while assets start at
                        // 2 in the output.
                        sectionIndexList.Add(i);
                    }
                }
            }

            _sectionIndices = sectionIndexList.ToArray();
            var keys = categoryDictionary.Keys.ToArray();
            // Section names are handed to the Java side, so each key is converted to a Java
            // object.
            _sectionCategory = System.Array.ConvertAll(keys, k => (Java.Lang.Object)k);

            var orderedList = new List<object>();
            foreach (var key in keys)
            {
                orderedList.AddRange(categoryDictionary[key]);
            }

            return orderedList;
        }

        /// <summary>
        /// PopulateGateways
        /// </summary>
        /// <param name="taggedAssets"></param>
        /// <returns></returns>
        private List<TaggedAssetGateway> PopulateGateways(List<TaggedAssetDetailed> taggedAssets)
        {
            // Assets with no gateway name are skipped. GroupBy keeps first-appearance order, and
            // the first asset under each name supplies the gateway's values.
            var gateways = taggedAssets.Where(t => t.LastGWName != null)
                            .GroupBy(t => t.LastGWName)
                            .Select(t => t.FirstOrDefault())
                            .ToList();

            var taggedGateways = new List<TaggedAssetGateway>();

            foreach (var tagged in gateways)
            {
                // The gateway takes the AssetId of that first asset. Stored coordinates are
                // divided by 10,000,000, so 515074000 becomes 51.5074. A null coordinate becomes
                // 0.
                var gateway = new TaggedAssetGateway
                {
                    AssetId = tagged.AssetId,
                    GatewayName = tagged.LastGWName,
                    GatewayLongitude = tagged.LastGwLongitude != null 
                                            ? (double)(tagged.LastGwLongitude / 10000000.0) 
                                            : 0,
                    GatewayLatitude = tagged.LastGwLatitude != null 
                                            ? (double)(tagged.LastGwLatitude / 10000000.0)
                                            : 0
                };

                taggedGateways.Add(gateway);
            }

            return taggedGateways;
        }

        /// <summary>
        /// Holds the views of a list row
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// Gets or sets the "Asset detail" text field
            /// </summary>
            public TextView SearchResult { get; set; }
        }

        /// <summary>
        /// Holds the views of a header row
        /// </summary>
        private class HeaderViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// Gets or sets the TextView for the headers
            /// </summary>
            public TextView Category { get; set; }
        }
    }
}
