/*
 * One answer: its question id, an untyped value and the severity recorded for it.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistAnswer
    {
        public int ChecklistQuestionId { get; set; }
        public object Value { get; set; }
        public Enums.ChecklistSeverityFlags Severity { get; set; }
    }
}
