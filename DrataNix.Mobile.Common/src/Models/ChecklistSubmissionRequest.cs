/*
 * Local model describing a checklist submission for an organisation and template, with optional
 * asset, project and location, and UTC start and finish times.
 */
using System;

namespace DrataNix.Mobile.Common.Models
{
  public class ChecklistSubmissionRequest : BaseValue
  {
    public int OrganisationId { get; set; }
    public int ChecklistTemplateId { get; set; }
    /// <summary>
    /// Asset, project and coordinates are nullable, so a submission can omit any of them.
    /// </summary>
    public int? AssetId { get; set; }
    public int? ProjectId { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public DateTime StartedDateTimeUtc { get; set; }
    public DateTime FinishedDateTimeUtc { get; set; }
  }
}
