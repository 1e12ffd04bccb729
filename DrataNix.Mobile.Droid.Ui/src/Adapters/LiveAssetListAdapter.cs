namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;
    using Android.Views;
    using Android.Widget;
    using Java.Lang;
    using Android.Runtime;
    using StickyListHeaders;
    using DrataNix.Api.Model;
    using DrataNix.Mobile.Core.Model;
    using Asset = DrataNix.Mobile.Core.Model.Asset;
    using DrataNix.Mobile.Droid.Ui.Infrastructure;

    /// <summary>
    /// List adapter for assets and geofences
    /// </summary>
    public class LiveAssetListAdapter : BaseAdapter<object>, IStickyListHeadersAdapter
    {
        /// <summary>
        /// Shows assets and geofences grouped under sticky "Assets" and "Geofences" headers,
        /// filtered by name.
        /// </summary>
        private readonly BaseActivity _context;
        /// <summary>
        /// Each value is the index, in the list last passed to SortList, where a category first
        /// appeared. Every SortList call overwrites this array and the category array below.
        /// </summary>
        private int[] _sectionIndices;
        private Java.Lang.Object[] _sectionCategory;
        private List<object> _combinedList = new List<object>();
        private List<object> _filteredList = new List<object>();

        /// <summary>
        /// constructor
        /// </summary>
        public LiveAssetListAdapter(BaseActivity context, List<Asset> assets)
        {
            _combinedList.Clear();
            _context = context;

            _combinedList.AddRange(assets);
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
        /// Gets the <see cref="object" /> at the specified position.
        /// </summary>
        /// <value>
        /// The <see cref="object" />.
        /// </value>
        public override object this[int position] => _filteredList[position];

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
        /// GetView
        /// </summary>
        /// <param name="position"></param>
        /// <param name="convertView"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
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

            if (item is Asset asset)
            {
                holder.SearchResult.Text = asset.Name;
            }
            else if (item is GeoFence fence)
            {
                holder.SearchResult.Text = fence.Name;
            }

            return view;
        }

        /// <summary>
        /// Search asset list items
        /// </summary>
        /// <param name="filter">Asset list filter value</param>
        /// <param name="hasGeoFences">Whether geofences are searched too</param>
        public void Filter(string filter, bool hasGeoFences = false)
        {
            _filteredList.Clear();
            for (var i = 0; i < _combinedList.Count; i++)
            {
                // A blank or whitespace filter skips every item, leaving the filtered list empty.
                if (string.IsNullOrWhiteSpace(filter))
                {
                    continue;
                }

                // Assets are always searched, while geofences are searched only when hasGeoFences
                // is set. Matching is case-insensitive.
                if (_combinedList[i] is Asset)
                {
                    var item = _combinedList[i] as Asset;

                    if (item.Name.ToLower().Contains(filter.ToLower()))
                    {
                        _filteredList.Add(item);
                    }
                }
                else if (hasGeoFences)
                {
                    var item = _combinedList[i] as GeoFence;

                    if (item != null && item.Name.ToLower().Contains(filter.ToLower()))
                    {
                        _filteredList.Add(item);
                    }
                }
            }

            // Sorting the filtered list also rebuilds the section arrays, so they describe the
            // visible rows rather than the combined list.
            _filteredList = SortList(_filteredList);

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Refresh the LiveAssetList
        /// </summary>
        /// <param name="assets"></param>
        /// <param name="filter"></param>
        /// <param name="geoFences"></param>
        public void Refresh(List<Asset> assets, string filter, List<GeoFence> geoFences = null)
        {
            _combinedList.Clear();

            if (assets != null && assets.Count > 0)
            {
                _combinedList.AddRange(assets);
            }

            if (geoFences != null && geoFences.Count > 0)
            {
                _combinedList.AddRange(geoFences);
            }

            _combinedList = SortList(_combinedList);

            // Geofences become searchable whenever a geofence list is passed, even an empty one.
            Filter(filter, geoFences != null);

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
        /// Gets the item.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        public override Java.Lang.Object GetItem(int position)
        {
            // Returns the position boxed as a Java object, not the item. Use ElementAt or the
            // indexer to get the item.
            return position;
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

            if (_filteredList[position] is Asset)
            {
                headerId = "Assets".GetHashCode();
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

            if (_filteredList[position] is Asset)
            {
                holder.Category.Text = "Assets";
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
            // No sections gives 0. An out-of-range index is clamped, so with 2 sections an index
            // of 5 returns the start of the last one.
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
            // {0, 3}, position 2 gives 0 and position 3 gives 1. A position before the first start
            // gives -1.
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
            // Groups items by category, keeping their relative order within each group. Items of
            // any other type are dropped. Sections are ordered by the dictionary's key order, and
            // the same key array drives both the names and the list order, so the two always
            // agree.
            var categoryDictionary = new Dictionary<string, List<object>>();
            var sectionIndexList = new List<int>();
            for (var i = 0; i < objectList.Count; i++)
            {
                var category = string.Empty;

                if (objectList[i] is Asset)
                {
                    category = "Assets";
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
                        // [Asset, Fence, Asset] the indices are {0, 1}, while fences start at 2 in
                        // the output.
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
