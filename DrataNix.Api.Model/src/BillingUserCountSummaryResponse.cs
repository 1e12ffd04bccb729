/*
 * Per-partner count for one billing user type.
 */
namespace DrataNix.Api.Model
{
    public class BillingUserCountSummaryResponse : BillingModelCountSummaryResponse
    {
        public byte BillingUserTypeId { get; set; }
    }
}
