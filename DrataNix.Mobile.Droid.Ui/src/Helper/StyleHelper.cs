/*
 * Produces tinted and rotated drawables from resources or existing drawables, with each helper
 * feeding the next: resource lookup feeds tinting, and tinting feeds rotation. Tinting goes
 * through the AndroidX DrawableCompat wrapper instead of calling the drawable directly.
 */
using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;
using Android.Content;
using AndroidX.Core.Content;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public static class StyleHelper
    {
        public const string MainThemeName = "@style/TelematicsTheme";

        public static Drawable SetTint(Drawable drawable, int color)
        {
            var wrapped = DrawableCompat.Wrap(drawable);
            DrawableCompat.SetTint(wrapped, color);
            return wrapped;
        }

        public static Drawable TintedDrawable(this Context context, Drawable drawable, int colorResourceId)
        {
            // Mutate gives this drawable its own state, so the tint does not change other
            // drawables loaded from the same resource.
            return SetTint(drawable.Mutate(), ContextCompat.GetColor(context, colorResourceId));
        }

        public static Drawable TintedDrawableFromResource(this Context context, int drawableResourceId, int colorResourceId)
        {
            return TintedDrawable(context, ContextCompat.GetDrawable(context, drawableResourceId), colorResourceId);
        }

        public static Drawable RotatedDrawable(this Context context, Drawable drawable, float degrees)
        {
            var rotated = new RotateDrawable { Drawable = drawable };
            // RotateDrawable maps levels 0 to 10000 onto its angle range, which by default runs
            // from 0 to 360 degrees; 90 degrees gives 90 * 10000 / 360 = level 2500.
            rotated.SetLevel((int)(degrees * 10000 / 360));
            return rotated;
        }

        public static Drawable RotatedDrawableFromResource(this Context context, int drawableResourceId, float degrees, int colorResourceId)
        {
            // Tints first and then rotates the tinted result, so the RotateDrawable wraps the
            // tinted wrapper.
            return RotatedDrawable(context, TintedDrawableFromResource(context, drawableResourceId, colorResourceId), degrees);
        }
    }
}
