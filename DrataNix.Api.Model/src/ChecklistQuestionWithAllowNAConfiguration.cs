/*
 * Adds an AllowNA switch and the "N/A" text that subclasses return for missing answers.
 */
namespace DrataNix.Api.Model
{
    public abstract class ChecklistQuestionWithAllowNAConfiguration<T> : ChecklistQuestionConfigurationTypedBase<T>
    {
        public bool AllowNA { get; set; }

        public const string NAString = "N/A";
    }
}
