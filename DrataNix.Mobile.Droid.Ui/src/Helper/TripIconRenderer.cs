/*
 * Draws the map marker images for trips: stop, checkpoint and stationary points, plus direction
 * arrows that are given as numeric headings. On API 23 and later, each icon is a layered badge
 * made of a transparent 170 px square, a coloured large circle, a small circle at the bottom edge
 * and a 45° rotated square, with a white icon layer added on top and rasterised to a bitmap. Below
 * API 23, tinted resource drawables are drawn directly and the marker sizes are scaled down. The
 * constructor renders the three fixed bitmaps in advance and keeps an arrow badge without its icon
 * as a template. GetTripMarkerIcon inflates a labelled marker layout, sizes its image, turns it
 * into a BitmapDescriptor with IconGenerator and reports where to anchor it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using Com.Google.Maps.Android.UI;
using DrawableWrapper = Android.Graphics.Drawables.DrawableWrapper;
using Exception = System.Exception;
using Rect = Android.Graphics.Rect;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public class TripIconRenderer
    {
        private readonly Context _context;
        private Bitmap _stopIconBitmap;
        private Bitmap _checkpointIconBitmap;
        private Bitmap _stationaryIconBitmap;
        private LayerDrawable _activeTripIconLayerDrawable;
        /// <summary>
        /// Pixel size of the badge canvas, which the transparent square layer sets as the layer
        /// drawable's intrinsic size.
        /// </summary>
        private const int _canvasHeightWidth = 170;
        private const int _distanceBetweenCircles = 25;
        private const int _minorCircleHeightWidth = 15;
        private const int _paddingForEnclosedTripIconImage = 10;
        private const int _paddingForEnclosedDialogDiamond = 20;
        /// <summary>
        /// Given in dp here, then converted to pixels in the constructor. At density 2 this is 160
        /// for selected and 80 for unselected, and below API 23 it becomes 96 and 64.
        /// </summary>
        private int _selectedMarkerHeightWidth = 80;
        private int _unselectedMarkerHeightWidth = 40;
        private int _majorCircleSize;
        private int _majorCircleInset;

        public TripIconRenderer(Context context)
        {
            _context = context;
            var scale = _context.Resources.DisplayMetrics.Density;
            _selectedMarkerHeightWidth = (int)(_selectedMarkerHeightWidth * scale);
            _unselectedMarkerHeightWidth = (int)(_unselectedMarkerHeightWidth * scale);
            _majorCircleSize = 105;
            // (170 - 105) / 2 = 32 with integer division, so the large circle is centred on the
            // canvas.
            _majorCircleInset = (_canvasHeightWidth - _majorCircleSize) / 2;
            // LayerDrawable.SetLayerSize and the size-aware layer insets need API 23 (M), which is
            // why the badge path is limited to it.
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                _stopIconBitmap = GetAnnotationTripIconBitmap(MakeAnnotationIconLayerDrawable(Resource.Color.trip_stop),
                    "stop");
                _checkpointIconBitmap =
                    GetAnnotationTripIconBitmap(MakeAnnotationIconLayerDrawable(Resource.Color.active_checkpoint),
                        "checkpoint");
                _stationaryIconBitmap =
                    GetAnnotationTripIconBitmap(MakeAnnotationIconLayerDrawable(Resource.Color.checkpoint_travel),
                        "stationary");
                // Kept without an icon layer because GetAnnotationTripIconBitmap adds a layer to
                // whatever it is given. Arrow markers therefore work on a copy of this template.
                _activeTripIconLayerDrawable =
                    MakeAnnotationIconLayerDrawable(Resource.Color.checkpoint_travel);
            }
            else
            {
                _stopIconBitmap = GetTripIconBitmap(_context, "stop");
                _checkpointIconBitmap = GetTripIconBitmap(_context, "checkpoint");
                _stationaryIconBitmap = GetTripIconBitmap(_context, "stationary");
                _selectedMarkerHeightWidth = (int)(_selectedMarkerHeightWidth * 0.6f);
                _unselectedMarkerHeightWidth = (int)(_unselectedMarkerHeightWidth * 0.8f);
            }
        }

        /// <summary>
        /// Returns the coloured, non-white version of the icon, which is the one used without a
        /// badge behind it.
        /// </summary>
        public static Drawable GetTripIconDrawable(Context context, string assetIconName)
        {
            return GetDrawableTripIcon(context, assetIconName, false);
        }

        public BitmapDescriptor GetTripMarkerIcon(string assetName, string assetIconName, bool isSelectedMarker,
        out float markerAnchorProportion)
        {
            // _context must be an Activity for this cast. The layout is inflated with no parent,
            // so nothing is attached.
            var markerView = ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.map_asset_marker, null);
            var markerAssetNameTextView = markerView.FindViewById<TextView>(Resource.Id.map_asset_marker_label);
            var markerIconImageView = markerView.FindViewById<ImageView>(Resource.Id.map_asset_marker_image);
            var widthHeight = isSelectedMarker ? _selectedMarkerHeightWidth : _unselectedMarkerHeightWidth;
            markerIconImageView.LayoutParameters.Height = widthHeight;
            markerIconImageView.LayoutParameters.Width = widthHeight;

            markerAssetNameTextView.Text = assetName;
            // Invisible rather than Gone keeps the label's space in the layout, so the marker's
            // height, and the fixed label height used in the anchor calculation, stay the same
            // when the name is empty.
            markerAssetNameTextView.Visibility =
                string.IsNullOrEmpty(assetName) ? ViewStates.Invisible : ViewStates.Visible;

            Bitmap assetIconBitmap;
            // Any integer counts as a heading here. GetDrawableTripIcon only draws an arrow for 0
            // to 360, so other numbers get the dot.
            var canParseIconName = int.TryParse(assetIconName, out var result);
            if (canParseIconName && (int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                //For Trip icon markers
                var mutatedLayerDrawable =
                    _activeTripIconLayerDrawable.GetConstantState().NewDrawable().Mutate();
                var newLayerDrawable = new LayerDrawable(new[] { mutatedLayerDrawable });
                assetIconBitmap = GetAnnotationTripIconBitmap(newLayerDrawable, result.ToString());
            }
            else if (canParseIconName)
            {
                // Below API 23, numeric names get a plain tinted arrow bitmap with no badge.
                assetIconBitmap = GetTripIconBitmap(_context, assetIconName);
            }
            else if (string.Equals(assetIconName, "stop", StringComparison.OrdinalIgnoreCase))
            {
                //For trip annotation stop icon
                assetIconBitmap = _stopIconBitmap;
            }
            else if (string.Equals(assetIconName, "checkpoint", StringComparison.OrdinalIgnoreCase))
            {
                //For trip annotation checkpoint icon
                assetIconBitmap = _checkpointIconBitmap;
            }
            else
            {
                //For trip annotation stationary time icon
                assetIconBitmap = _stationaryIconBitmap;
            }

            markerIconImageView.SetImageBitmap(assetIconBitmap);


            //Generate the marker as image using IconGenerator and adding the marker view as the content view
            var iconFactory = new IconGenerator(_context);
            // Rendering the inflated view as the content means the image and label become the
            // icon.
            iconFactory.SetContentView(markerView);
            // A null background draws only the marker view, without the generator's default
            // background.
            iconFactory.SetBackground(null);


            //Calculate the anchor pointing details
            //The used asset icon has extra white padding around it, only want to anchor at the arrow bottom edge of the icon
            //The anchor point is proportional to total height of the marker creating a scale so we normalize, down to the height of the icon itself
            //Then account for the total height of the marker for the decimal point offset to scale it
            var layoutParams = (ViewGroup.MarginLayoutParams)markerAssetNameTextView.LayoutParameters;
            // A fixed 70 plus the label's top margin. With widthHeight 160 and a margin of 10,
            // this gives 80, so the proportion is 160 / 240 ≈ 0.67. Below API 23, with widthHeight
            // 96, it is 0.5 * 96 / 176 ≈ 0.27.
            var markerTextLabelHeightMargins2 = 70 + layoutParams.TopMargin;
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                markerAnchorProportion = (float)widthHeight / (widthHeight + markerTextLabelHeightMargins2);
            }
            else
            {
                markerAnchorProportion = 0.5f * widthHeight / (widthHeight + markerTextLabelHeightMargins2);
            }

            //Make the icon from the marker
            var icon = iconFactory.MakeIcon("1");
            return BitmapDescriptorFactory.FromBitmap(icon);
        }

        /// <summary>
        /// Rasterises the drawable at its intrinsic size into an ARGB_8888 bitmap, with bounds set
        /// to match before drawing.
        /// </summary>
        private static Bitmap GetTripIconBitmap(Context context, string assetIconName)
        {
            var drawable = GetTripIconDrawable(context, assetIconName);
            var bitmap = Bitmap.CreateBitmap(drawable.IntrinsicWidth, drawable.IntrinsicHeight,
                Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            drawable.SetBounds(0, 0, drawable.IntrinsicWidth, drawable.IntrinsicHeight);
            drawable.Draw(canvas);
            return bitmap;
        }

        /// <summary>
        /// Headings from 0 to 360 inclusive give the arrow drawable rotated by that value, "stop"
        /// and "checkpoint" (compared case-insensitively) give squares in different colours, and
        /// anything else, including null, gives a dot. shouldMakeWhite draws the icon in white so
        /// it stands out on the coloured badge.
        /// </summary>
        private static Drawable GetDrawableTripIcon(Context context, string assetIconName, bool shouldMakeWhite)
        {
            if (int.TryParse(assetIconName, out var direction) && direction is >= 0 and <= 360)
            {
                var drawable = StyleHelper.TintedDrawableFromResource(context, Resource.Drawable.arrow,
                    shouldMakeWhite ? Resource.Color.white : Resource.Color.checkpoint_travel);
                return StyleHelper.RotatedDrawable(context, drawable, direction);
            }

            if (string.Equals(assetIconName, "stop", StringComparison.OrdinalIgnoreCase))
            {
                return StyleHelper.TintedDrawableFromResource(context, Resource.Drawable.square,
                    shouldMakeWhite ? Resource.Color.white : Resource.Color.trip_stop);
            }

            if (string.Equals(assetIconName, "checkpoint", StringComparison.OrdinalIgnoreCase))
            {
                return StyleHelper.TintedDrawableFromResource(context, Resource.Drawable.square,
                    shouldMakeWhite ? Resource.Color.white : Resource.Color.active_checkpoint);
            }

            //Default icon
            return StyleHelper.TintedDrawableFromResource(context, Resource.Drawable.dot,
                shouldMakeWhite ? Resource.Color.white : Resource.Color.checkpoint_travel);
        }

        /// <summary>
        /// Worked layout on the 170 px canvas: the large circle is 105 px with a 32 px inset on
        /// every side. The small 15 px circle has a horizontal inset of (170 - 15) / 2 = 77 and a
        /// top inset of 155, so it sits on the bottom edge. The diamond box is 105 - 40 = 65 px,
        /// with a horizontal inset of 52, a top inset of 72 and a bottom inset of 32, so it is
        /// shifted 20 px down and its bottom inset matches the circle's.
        /// </summary>
        private LayerDrawable MakeAnnotationIconLayerDrawable(int resourceColor)
        {
            //Default shaped drawables
            ShapeDrawable square = new ShapeDrawable(new RectShape());
            ShapeDrawable bigCircle = new ShapeDrawable(new OvalShape());
            ShapeDrawable smallCircle = new ShapeDrawable(new OvalShape());
            ShapeDrawable diamond = new ShapeDrawable(new RectShape());

            //Colors to tint drawables
            int colorToUse = ContextCompat.GetColor(_context, resourceColor);
            var annotationTripColor = new Android.Graphics.Color(colorToUse);

            //Set color of shapes
            square.Paint.Color = Android.Graphics.Color.Transparent;
            bigCircle.Paint.Color = annotationTripColor;
            smallCircle.Paint.Color = annotationTripColor;
            diamond.Paint.Color = annotationTripColor;

            RotateDrawable rotateDrawable = new RotateDrawable()
            {
                Drawable = diamond
            };
            // RotateDrawable maps levels 0 to 10000 onto its default 0° to 360° range, so 45 *
            // 10000 / 360 = 1250 turns the square 45° into a diamond.
            rotateDrawable.SetLevel(45 * 10000 / 360);

            //Defined size of shape layer draws based on these
            var layerDrawable = new LayerDrawable(new Drawable[] { square, bigCircle, smallCircle, rotateDrawable });
            layerDrawable.SetLayerSize(0, _canvasHeightWidth, _canvasHeightWidth);
            layerDrawable.SetLayerSize(1, _majorCircleSize, _majorCircleSize);
            layerDrawable.SetLayerInset(1, _majorCircleInset, _majorCircleInset, _majorCircleInset, _majorCircleInset);
            var smallCircleInset = (_canvasHeightWidth - _minorCircleHeightWidth) / 2;
            var smallCircleInsetTop = _canvasHeightWidth - _minorCircleHeightWidth;
            layerDrawable.SetLayerSize(2, _minorCircleHeightWidth, _minorCircleHeightWidth);
            layerDrawable.SetLayerInset(2, smallCircleInset, smallCircleInsetTop, smallCircleInset, 0);
            var innerDiamondHeightWidth = _majorCircleSize - 2 * _paddingForEnclosedDialogDiamond;
            var diamondInsetHorizontal = (_canvasHeightWidth - innerDiamondHeightWidth) / 2;
            var diamondInsetTop = diamondInsetHorizontal + _paddingForEnclosedDialogDiamond;
            var diamondInsetBottom = diamondInsetHorizontal - _paddingForEnclosedDialogDiamond;
            layerDrawable.SetLayerSize(3, innerDiamondHeightWidth, innerDiamondHeightWidth);
            layerDrawable.SetLayerInset(3, diamondInsetHorizontal, diamondInsetTop, diamondInsetHorizontal,
                diamondInsetBottom);

            return layerDrawable;
        }

        /// <summary>
        /// Changes the LayerDrawable it is given by adding the white icon as the new top layer, so
        /// each call needs a drawable of its own. The icon is 105 - 20 = 85 px, with an inset of
        /// (170 - 85) / 2 = 42. The bitmap takes the drawable's intrinsic size.
        /// </summary>
        private Bitmap GetAnnotationTripIconBitmap(LayerDrawable iconShape, string assetIconName)
        {
            var iconDrawable = GetDrawableTripIcon(_context, assetIconName, true);
            iconShape.AddLayer(iconDrawable);
            var iconLayerIndex = iconShape.NumberOfLayers - 1;
            var iconHeightWidth = _majorCircleSize - _paddingForEnclosedDialogDiamond;
            var iconInsets = (_canvasHeightWidth - iconHeightWidth) / 2;
            iconShape.SetLayerSize(iconLayerIndex, iconHeightWidth, iconHeightWidth);
            iconShape.SetLayerInset(iconLayerIndex, iconInsets, iconInsets, iconInsets, iconInsets);

            //Create bitmap and draw the layers into it via a canvas
            var bitmap = Bitmap.CreateBitmap(iconShape.IntrinsicWidth, iconShape.IntrinsicHeight,
                Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            iconShape.SetBounds(0, 0, iconShape.IntrinsicWidth, iconShape.IntrinsicHeight);
            iconShape.Draw(canvas);
            return bitmap;
        }
    }
}
