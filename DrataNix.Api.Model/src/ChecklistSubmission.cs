/*
 * A stored checklist submission: template, user, optional asset and project, and start, finish and
 * receive times in UTC. It also holds an optional position and geofence, the overall severity,
 * resolution details and the answers.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistSubmission
    {
        public int OrganisationId { get; set; }        
        public int ChecklistTemplateId { get; set; }

        public string ChecklistTemplateName { get; set; }
        public int ChecklistSubmissionId { get; set; }
        public int UserId { get; set; }

        public string Username { get; set; }

        public int? AssetId { get; set; }

        public string AssetName { get; set; }

        public string DeviceSerial { get; set; }

        public int? ProjectId { get; set; }

        public string ProjectName { get; set; }

        public DateTime StartedDateTimeUtc { get; set; }

        public DateTime FinishedDateTimeUtc { get; set; }

        public DateTime ReceivedDateTimeUtc { get; set; }

        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public int? GeoFenceId { get; set; }

        public string GeoFenceName { get; set; }

        public Enums.ChecklistSeverityFlags SeverityFlagEnum { get; set; }

        /// <summary>
        /// The resolution fields are nullable, so a submission can leave them unset.
        /// </summary>
        public int? ResolvedByUserId { get; set; }

        public string ResolvedByUsername { get; set; }

        public DateTime? ResolvedDateTimeUtc { get; set; }

        public string ResolvedComment { get; set; }

        /// <summary>
        /// Not initialised here, unlike ChecklistSubmissionRequest.Answers, so it can be null after
        /// construction.
        /// </summary>
        public List<ChecklistAnswer> Answers { get; set; }
    }
}
