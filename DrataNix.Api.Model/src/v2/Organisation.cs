/*
 * Extends the base organisation model with the integer NoAssets.
 */
namespace DrataNix.Api.Model.v2
{
    public class Organisation : Model.Organisation
    {
        public int NoAssets { get; set; }
    }
}
