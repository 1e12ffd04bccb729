/*
 * Local model tracking a user's place in a checklist template: current question index, next stage
 * and whether it is complete.
 */
namespace DrataNix.Mobile.Common.Models
{
  public class ChecklistProgress : BaseValue
  {
    public int ChecklistTemplateId { get; set; }
    public int ActiveQuestionIndex { get; set; }
    public Enums.ChecklistStages NextStage { get; set; }
    public bool IsComplete { get; set; }
  }
}
