/*
 * Carries one asset's map position, title, asset id, icon name and trip state as a Java object
 * that the maps clustering library can group and that ClusterRenderer draws.
 */
using System;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Interop;
using Com.Google.Maps.Android.Clustering;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class ClusterItem : Java.Lang.Object, IClusterItem
    {
        public int AssetId { get; private set; }
        public string IconName { get; private set; }
        public bool InTrip { get; private set; }
        public LatLng Position { get; private set; }
        public string Snippet { get; private set; }
        public string Title { get; private set; }

        public ClusterItem(LatLng position, string title, int assetId, string iconName, bool? inTrip)
        {
            Position = position;
            Title = title;
            AssetId = assetId;
            IconName = iconName;
            // A null trip state counts as not in a trip, so the cluster renderer colours that item
            // as out of trip.
            InTrip = inTrip ?? false;
        }

        /// <summary>
        /// Constructor used by Java interop to wrap an existing Java instance; it sets none of the
        /// properties.
        /// </summary>
        public ClusterItem(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
    }
}
