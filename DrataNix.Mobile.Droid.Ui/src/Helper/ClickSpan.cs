/*
 * Wraps a callback in an Android clickable span, so tapping the spanned text invokes the callback
 * with the tapped view.
 */
using Android.Text.Style;
using Android.Views;
using System;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public class ClickSpan : ClickableSpan
    {
        public event Action<View> Click;

        public ClickSpan(Action<View> click)
        {
            Click = click;
        }

        public override void OnClick(View widget)
        {
            Click?.Invoke(widget);
            System.Console.WriteLine("CLICK");
        }
    }
}
