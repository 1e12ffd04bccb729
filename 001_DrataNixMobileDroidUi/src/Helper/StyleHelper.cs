using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public static class StyleHelper
    {
        public static Drawable SetTint(Drawable drawable, int color)
        {
            var wrapped = DrawableCompat.Wrap(drawable);
            DrawableCompat.SetTint(wrapped, color);
            return wrapped;
        }
    }
}
