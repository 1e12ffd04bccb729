/*
 * Names an expense type within an organisation; the byte id holds 0 to 255.
 */
namespace DrataNix.Api.Model.v3
{
    public class AssetExpenseType
    {
        public int OrganisationId { get; set; }
        public byte ExpenseTypeId { get; set; }
        public string Name { get; set; }
    }
}
