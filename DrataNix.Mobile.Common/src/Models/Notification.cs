/*
 * Local model of a received push notification, with general fields followed by groups of fields
 * for destination dispatch and checklist notifications.
 */
using System;

namespace DrataNix.Mobile.Common.Models
{
  public class Notification : BaseValue
  {
    public string ServerCode { get; set; }
    public int? OrganisationId { get; set; }
    public DateTime ReceiveTime { get; set; }
    public DateTime? ActionedTime { get; set; }
    /// <summary>
    /// NotificationManager casts TypeId to PushNotificationTypes to choose the pending list this
    /// notification goes into.
    /// </summary>
    public int TypeId { get; set; }
    public bool Read { get; set; }
    public int? EventId { get; set; }
    public int? AssetId { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public int? TripId { get; set; }

    #region Destination Dispatch

    /// <summary>
    /// These dispatch fields are nullable, so they can stay empty on notifications of other types.
    /// </summary>
    public int? DestinationDispatchRequestId { get; set; }
    public string DestinationDispatchDescription { get; set; }
    public DateTime? DateTimeUtc { get; set; }
    public string DestinationDispatchLocationText { get; set; }
    public string DestinationDispatchReason { get; set; }

    #endregion

    #region Checklist

    /// <summary>
    /// Nullable like the dispatch group, so non-checklist notifications can leave them unset.
    /// </summary>
    public int? ChecklistTemplateId { get; set; }
    public int? ChecklistSubmissionId { get; set; }

    #endregion
  }
}
