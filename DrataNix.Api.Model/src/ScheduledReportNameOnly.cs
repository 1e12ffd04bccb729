/*
 * Brief scheduled report entry holding an id, its own name, the report type name and an enabled
 * flag.
 */
namespace DrataNix.Api.Model
{
    public class ScheduledReportNameOnly
    {
        public int ScheduledReportId { get; set; }
        public string Name { get; set; }
        // Report type name
        public string ReportName { get; set; }
        public bool IsEnabled { get; set; }
    }
}
