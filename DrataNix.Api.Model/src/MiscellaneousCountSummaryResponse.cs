/*
 * Adds a byte billing counter code, 0 to 255, to the inherited count summary.
 */
namespace DrataNix.Api.Model
{
    public class MiscellaneousCountSummaryResponse : BillingModelCountSummaryResponse
    {
        public byte BillingCounterCode { get; set; }
    }
}
