/*
 * Extends the simple checklist template with its question list and attached files; both lists stay
 * null until assigned.
 */
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistTemplateWithQuestions : ChecklistTemplateSimple
    {
        public List<ChecklistQuestionSimple> ChecklistQuestions { get; set; }
        public List<ChecklistFile> ChecklistFiles { get; set; }
    }
}
