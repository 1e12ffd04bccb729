/*
 * Text question. A null answer shows N/A, while an empty string shows as empty; severity is
 * SeverityIfAnswered only for text that is not null or whitespace.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistTextQuestionConfiguration : ChecklistQuestionWithAllowNAConfiguration<string>
    {
        public Enums.ChecklistSeverityFlags SeverityIfAnswered { get; set; }
        public byte SkipAhead { get; set; }

        public override string ConvertAnswerToString(string answer)
        {
            return answer ?? NAString;
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(string answer)
        {
            return string.IsNullOrWhiteSpace(answer) ? Enums.ChecklistSeverityFlags.None : SeverityIfAnswered;
        }
    }
}
