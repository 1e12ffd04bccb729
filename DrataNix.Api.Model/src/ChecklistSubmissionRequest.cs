/*
 * Sent to submit a checklist: template, optional asset, project and position, UTC start and finish
 * times, and the answers.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistSubmissionRequest
    {
        public int OrganisationId { get; set; }
        public int ChecklistTemplateId { get; set; }
        public int? AssetId { get; set; }
        public int? ProjectId { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public DateTime StartedDateTimeUtc { get; set; }

        public DateTime FinishedDateTimeUtc { get; set; }

        /// <summary>
        /// Starts empty, so answers can be added without a null check.
        /// </summary>
        public List<ChecklistAnswer> Answers { get; set; } = new List<ChecklistAnswer>();
    }
}
