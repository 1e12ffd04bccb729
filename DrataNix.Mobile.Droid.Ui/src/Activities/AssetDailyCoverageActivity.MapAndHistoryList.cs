using Android.Gms.Maps;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    public partial class AssetDailyCoverageActivity
    {
        /// <summary>
        /// Keeps the map once it is ready; listeners and the map type are applied after it has
        /// loaded.
        /// </summary>
        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            // Setup continues in OnMapLoaded once the map has finished loading.
            _map.SetOnMapLoadedCallback(this);
        }

        // The point history list opens to a third of the screen's height.
        private int HistoryListExpandedHeight()
        {
            return Resources.DisplayMetrics.HeightPixels / 3;
        }
    }
}
