/*
 * Yes/no question where null means N/A. Each of the three outcomes has its own severity and
 * skip-ahead value: true maps to the Yes settings, false to No and null to NA. The answer prints
 * as Yes, No or N/A.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistYesNoQuestionConfiguration : ChecklistQuestionWithAllowNAConfiguration<bool?>
    {
        public Enums.ChecklistSeverityFlags SeverityOnYes { get; set; }
        public Enums.ChecklistSeverityFlags SeverityOnNo { get; set; }
        public Enums.ChecklistSeverityFlags SeverityOnNA { get; set; }
        public byte SkipAheadOnYes { get; set; }
        public byte SkipAheadOnNo { get; set; }
        public byte SkipAheadOnNA { get; set; }

        public override string ConvertAnswerToString(bool? answer)
        {
            if (!answer.HasValue)
            {
                return NAString;
            }

            return answer.Value ? "Yes" : "No";
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(bool? answer)
        {
            return answer.HasValue
                ? (answer.Value ? SeverityOnYes : SeverityOnNo)
                : SeverityOnNA;
        }
    }
}
