/*
 * Local model for one answer to a checklist question, keyed by template and question IDs, with its
 * value text and API severity flags.
 */
using DrataNix.Api.Model.Enums;

namespace DrataNix.Mobile.Common.Models
{
  public class ChecklistAnswer : BaseValue
  {
    public int ChecklistTemplateId { get; set; }
    public int ChecklistQuestionId { get; set; }
    public string Value { get; set; }
    public ChecklistSeverityFlags Severity { get; set; }
  }
}
