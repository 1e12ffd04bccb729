/*
 * Local model of a destination dispatch request for an asset, holding title, description, UTC
 * time, location text, coordinates, API dispatch state, server code, organisation, request ID and
 * reason.
 */
using System;
using DrataNix.Api.Model.Enums;

namespace DrataNix.Mobile.Common.Models
{
  public class DispatchRequest : BaseValue
  {
    public string Title { get; set; }
    public string Description { get; set; }
    public DateTime DateTimeUtc { get; set; }
    public string Location { get; set; }
    /// <summary>
    /// Coordinates are decimal here, while Notification and ChecklistSubmissionRequest use nullable
    /// doubles.
    /// </summary>
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public DestinationDispatchStateEnum DispatchState { get; set; }
    public int AssetId { get; set; }
    public string ServerCode { get; set; }
    public int OrganisationId { get; set; }
    public int DestinationRequestId { get; set; }
    public string Reason { get; set; }
  }
}
