/*
 * A question's id, sequence, text and type, with its configuration kept as raw JSON text.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistQuestionSimple
    {
        public int ChecklistQuestionId { get; set; }
        public byte Sequence { get; set; }
        public string Text { get; set; }
        public Enums.ChecklistQuestionTypes ChecklistQuestionTypeEnum { get; set; }
        public string ConfigurationJson { get; set; }
    }
}
