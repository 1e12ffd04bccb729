/*
 * Pairs an inherited version number with a list of full checklist templates, which starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class ChecklistTemplatesVersioned : VersionedBase
    {
        public List<ChecklistTemplateWithQuestions> ChecklistTemplates { get; set; } = new List<ChecklistTemplateWithQuestions>();
    }
}
