/*
 * Draws map markers for assets and asset clusters. Single items get an inflated layout showing
 * their title and a drawable looked up by icon name. Clusters get a ring showing the share of
 * their items that are in a trip, labelled with the item count. One cluster view and one
 * IconGenerator are built in the constructor and reused for every cluster, so each cluster render
 * overwrites the shared image before the bitmap is made. Below Android M a single plain circle
 * replaces the ring.
 */
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.OS;
using Android.Widget;
using Com.Google.Maps.Android.Clustering;
using Com.Google.Maps.Android.Clustering.View;
using Com.Google.Maps.Android.UI;
using Java.Lang;
using System.Linq;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class ClusterRenderer : DefaultClusterRenderer
    {
        private IconGenerator _iconGeneratorForCluster;
        private ImageView _imgClusterMarkerView;
        private TextView _txtClusterMarkerTitle;
        /// <summary>
        /// Typed as BaseActivity to reach its layout inflater, resources and application package
        /// name when rendering items.
        /// </summary>
        private readonly BaseActivity _context;

        private static Color InTripColor = Color.Rgb(0, 212, 12);
        private static Color OutOfTripColor = Color.Rgb(239, 5, 5);
        private static Color FallbackClusterColor = Color.Rgb(28, 82, 129);

        public ClusterRenderer(BaseActivity context, GoogleMap map, ClusterManager clusterManager) : base(context, map, clusterManager)
        {
            _context = context;
            InitViewForMarkerGroup(context);
        }

        /// <summary>
        /// Inflates the cluster marker layout once and keeps its image and title views. Clearing
        /// the background leaves only the layout's own content in the icon.
        /// </summary>
        private void InitViewForMarkerGroup(Activity context)
        {
            var view = context.LayoutInflater.Inflate(DrataNix.Mobile.Droid.Ui.Resource.Layout.LayoutClusterMarkerIcon, null);
            _imgClusterMarkerView = view.FindViewById<ImageView>(DrataNix.Mobile.Droid.Ui.Resource.Id.ivCar);
            _txtClusterMarkerTitle = view.FindViewById<TextView>(DrataNix.Mobile.Droid.Ui.Resource.Id.tvClusterTitle);
            _iconGeneratorForCluster = new IconGenerator(context);
            _iconGeneratorForCluster.SetContentView(view);
            _iconGeneratorForCluster.SetBackground(null);
        }

        protected override void OnBeforeClusterItemRendered(Object marker, MarkerOptions markerOptions)
        {
            // The cast assumes every item in the ClusterManager is a ClusterItem, and it throws
            // for any other type.
            var clusterItem = (ClusterItem)marker;
            var layout = _context.LayoutInflater.Inflate(Ui.Resource.Layout.LayoutAssetIcon, null);
            var textView = layout.FindViewById<TextView>(Ui.Resource.Id.AssetTextView);
            var imageView = layout.FindViewById<ImageView>(Ui.Resource.Id.AssetImageView);
            textView.Text = clusterItem.Title;
            // Resolves the drawable by name at runtime; an icon name of truck looks up
            // drawable/classic_truck in the app's package.
            imageView.SetImageResource(_context.Resources.GetIdentifier($"drawable/classic_{clusterItem.IconName}", null, ((Activity)_context).Application.PackageName));
            // A fresh layout and IconGenerator are built for each item, so each marker bitmap
            // carries its own title and icon.
            var iconGenerator = new IconGenerator(_context);
            iconGenerator.SetContentView(layout);
            iconGenerator.SetBackground(null);

            markerOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(iconGenerator.MakeIcon("1")));
            markerOptions.SetTitle(clusterItem.Title);
        }

        protected override void OnBeforeClusterRendered(ICluster cluster, MarkerOptions markerOptions)
        {
            // LayerDrawable.SetLayerSize and SetLayerInset need API level 23 (M), so older devices
            // take the plain circle branch.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // Scales the fraction of in-trip ClusterItems to degrees: with 3 of 4 items in a
                // trip, 3 / 4 * 360 = 270 degrees of green arc.
                var inTripPercentage = ((float)(cluster.Items.OfType<ClusterItem>().Where(c => c.InTrip == true).Count()) / (float)cluster.Size) * 360;

                var insideTripShape = new ShapeDrawable(new ArcShape(0, inTripPercentage));
                var outsideTripShape = new ShapeDrawable(new OvalShape());
                var innerCircleShape = new ShapeDrawable(new OvalShape());
                insideTripShape.Paint.Color = InTripColor;
                outsideTripShape.Paint.Color = OutOfTripColor;
                innerCircleShape.Paint.Color = Color.White;
                // Layer order matters: the red full circle is drawn first, the green arc over it,
                // and the smaller white disc on top, which leaves a ring.
                Drawable[] drawables = new Drawable[3] { outsideTripShape, insideTripShape, innerCircleShape };

                var layerDrawables = new LayerDrawable(drawables);
                layerDrawables.SetLayerSize(0, 200, 200);
                layerDrawables.SetLayerSize(1, 200, 200);
                // The white disc is 120 px, inset 40 px from the left and top, which centres it in
                // the 200 px layers and leaves a 40 px ring visible.
                layerDrawables.SetLayerSize(2, 120, 120);
                layerDrawables.SetLayerInset(2, 40, 40, 0, 0);

                _imgClusterMarkerView.SetImageDrawable(layerDrawables);
            }
            else
            {
                var drawables = new ShapeDrawable(new OvalShape());
                drawables.Paint.Color = FallbackClusterColor;
                drawables.SetIntrinsicHeight(200);
                drawables.SetIntrinsicWidth(200);
                // The title text is turned white only in this branch.
                _txtClusterMarkerTitle.SetTextColor(Color.White);
                _imgClusterMarkerView.SetImageDrawable(drawables);
            }

            // The shared generator renders whatever its views currently hold, so the image must be
            // set before this call; the cluster size is passed as the icon text.
            markerOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(_iconGeneratorForCluster.MakeIcon(cluster.Size.ToString())));
        }
    }
}
