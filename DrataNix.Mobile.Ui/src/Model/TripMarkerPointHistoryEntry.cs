using System;

namespace DrataNix.Mobile.Ui.Model
{
    /// <summary>
    /// Entries use plain fields, and each one points back to the annotation that created it.
    /// </summary>
    public class TripMarkerPointHistoryEntry
    {
        public string Title;
        public DateTime DateTimeUtc;
        public TripMarkerAnnotation AssociatedTripMarkerAnnotation; // i.e. list point tap event -> parent activity/controller -> map centre map annotation
    }
}
