using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using System;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public static class SpanExtensions
    {
        /// <summary>
        /// Adds a clickable link to the whole string or a certain part of the string.
        /// </summary>
        public static void AddSingleLink(this TextView view, string linkText, Action<View> action, string originalText = null, SpanTypes spanType = SpanTypes.ExclusiveExclusive)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            if (string.IsNullOrEmpty(linkText))
            {
                throw new ArgumentNullException(nameof(linkText));
            }

            var clickableSpan = new ClickSpan(action);

            // If we did not get an original text, we assume, that the whole text should be clickable.
            if (string.IsNullOrEmpty(originalText))
            {
                originalText = view.Text;
            }

            // Get the starting index of the link text.
            var start = originalText.IndexOf(linkText, StringComparison.OrdinalIgnoreCase);
            // Matching ignores case and uses the first occurrence only, e.g. "terms" in "Read
            // Terms" gives start 5 and count 5.
            int count;

            // if we did not find the link text in the original text,
            // we assume, that whe hole original text is clickable.
            if (start < 0)
            {
                start = 0;
                count = originalText.Length;
            }
            // otherwise we add the length of the link text to the start position.
            else
            {
                count = linkText.Length;
            }

            // Create a new Span, set it to the selected text range and update the textview.
            var spannableString = new SpannableString(originalText);
            spannableString.SetSpan(clickableSpan, start, start + count, spanType);
            view.TextFormatted = spannableString;
            // LinkMovementMethod routes touches to clickable spans; without it OnClick is never
            // called.
            view.MovementMethod = new LinkMovementMethod();
        }
    }
}
