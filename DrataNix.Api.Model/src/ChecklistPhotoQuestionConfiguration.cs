/*
 * Photo question whose answer is a string. The text reads "Photo submitted" unless the answer is
 * null or blank, which shows N/A. Severity is None only for a null answer, so an empty string
 * still scores SeverityIfAnswered.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistPhotoQuestionConfiguration : ChecklistQuestionWithAllowNAConfiguration<string>
    {
        public Enums.ChecklistSeverityFlags SeverityIfAnswered { get; set; }
        public Enums.ChecklistPhotoSizes PhotoSize { get; set; }
        public byte SkipAhead { get; set; }

        public override string ConvertAnswerToString(string answer)
        {
            if (!string.IsNullOrWhiteSpace(answer))
            {
                return "Photo submitted";
            }

            return NAString;
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(string answer)
        {
            return answer == null ? Enums.ChecklistSeverityFlags.None : SeverityIfAnswered;
        }
    }
}
