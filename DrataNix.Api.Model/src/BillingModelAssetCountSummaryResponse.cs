/*
 * Per-partner count, tagged with the billing plan it belongs to.
 */
namespace DrataNix.Api.Model
{
    public class BillingModelAssetCountSummaryResponse : BillingModelCountSummaryResponse
    {
        public short BillingPlanId { get; set; }
    }
}
