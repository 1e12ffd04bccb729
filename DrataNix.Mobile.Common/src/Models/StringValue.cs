/*
 * Local model of a generic name and string value pair, with BaseValue's row and user IDs.
 */
namespace DrataNix.Mobile.Common.Models
{
  public class StringValue : BaseValue
  {
    public string Name { get; set; }
    public string Value { get; set; }
  }
}
