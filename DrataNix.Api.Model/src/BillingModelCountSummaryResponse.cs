/*
 * Count for one partner; the asset and user summaries both extend it.
 */
namespace DrataNix.Api.Model
{
    public class BillingModelCountSummaryResponse
    {
        public int PartnerId { get; set; }

        public int Count { get; set; }
    }
}
