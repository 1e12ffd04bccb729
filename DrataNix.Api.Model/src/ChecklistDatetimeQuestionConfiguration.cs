/*
 * Date-time question. The answer prints in year-month-day order on a 24-hour clock, and the
 * severity is always None.
 */
namespace DrataNix.Api.Model
{
    using System;

    public class ChecklistDatetimeQuestionConfiguration : ChecklistQuestionWithAllowNAConfiguration<DateTime>
    {
        public override string ConvertAnswerToString(DateTime answer)
        {
            return answer.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(DateTime answer)
        {
            return Enums.ChecklistSeverityFlags.None;
        }
    }
}
