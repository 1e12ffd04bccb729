/*
 * Adds the two answer operations each typed configuration has to supply: display text and a
 * severity.
 */
namespace DrataNix.Api.Model
{
    public abstract class ChecklistQuestionConfigurationTypedBase<T> : ChecklistQuestionConfigurationBase
    {
        public abstract string ConvertAnswerToString(T answer);
        public abstract Enums.ChecklistSeverityFlags GetSeverityForAnswer(T answer);
    }
}
