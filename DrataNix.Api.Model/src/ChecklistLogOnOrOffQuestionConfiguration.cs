namespace DrataNix.Api.Model
{
    /// <summary>
    /// Boolean answer: true is log on, false is log off, each with its own skip-ahead count.
    /// </summary>
    public class ChecklistLogOnOrOffQuestionConfiguration : ChecklistQuestionConfigurationTypedBase<bool>
    {
        public byte SkipAheadOnLogOn { get; set; }
        public byte SkipAheadOnLogOff { get; set; }

        public override string ConvertAnswerToString(bool answer)
        {
            // answer == false: logged off, true means logged on
            return "Log " + (answer ? "on" : "off");
        }

        public override Enums.ChecklistSeverityFlags GetSeverityForAnswer(bool answer)
        {
            // defaults severity to None on both logon or logoff
            return Enums.ChecklistSeverityFlags.None;
        }
    }
}
