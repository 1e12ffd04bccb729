/*
 * Select-list question. The answer string is shown as it is, and its severity is that of the first
 * option whose Text matches it ignoring case, or None when no option matches.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistSelectListQuestionConfiguration : ChecklistQuestionConfigurationTypedBase<string>
    {
        public List<ChecklistSelectListOption> SelectListOptions { get; set; }

        public ChecklistSelectListQuestionConfiguration()
        {
            // Starts empty, so GetSeverityForAnswer can loop without a null check.
            SelectListOptions = new List<ChecklistSelectListOption>();
        }

        public override string ConvertAnswerToString(string answer)
        {
            return answer;
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(string answer)
        {
            foreach (var selectListOption in SelectListOptions)
            {
                // Ordinal, case-insensitive: answer "damaged" matches option "Damaged", and a null
                // answer matches only an option whose Text is null.
                if (string.Equals(selectListOption.Text, answer, StringComparison.OrdinalIgnoreCase))
                {
                    return selectListOption.SeverityIfSelected;
                }
            }

            return Enums.ChecklistSeverityFlags.None;
        }

        public class ChecklistSelectListOption
        {
            public string Text { get; set; }
            public Enums.ChecklistSeverityFlags SeverityIfSelected { get; set; }
            public byte SkipAhead { get; set; }
        }
    }
}
