/*
 * Signature question. A non-blank answer shows "Signature submitted", a null or blank one shows
 * "Error retrieving signature", and the severity is always None.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistSignatureQuestionConfiguration : ChecklistQuestionConfigurationTypedBase<string>
    {
        public byte SkipAhead { get; set; }

        public override string ConvertAnswerToString(string answer)
        {
            if (!string.IsNullOrWhiteSpace(answer))
            {
                return "Signature submitted";
            }

            return "Error retrieving signature";
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(string answer)
        {
            return Enums.ChecklistSeverityFlags.None;
        }
    }
}
