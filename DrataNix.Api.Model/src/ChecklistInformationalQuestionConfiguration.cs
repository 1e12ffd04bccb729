/*
 * Question with no typed answer; it carries only a skip-ahead byte.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistInformationalQuestionConfiguration : ChecklistQuestionConfigurationBase
    {
        public byte SkipAhead { get; set; }
    }
}
