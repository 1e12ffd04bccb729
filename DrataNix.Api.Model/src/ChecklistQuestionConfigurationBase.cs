/*
 * Root of all question configurations. ToJson serializes the object's runtime type, so subclass
 * properties are included, and it leaves out properties whose value is null.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model
{
    public abstract class ChecklistQuestionConfigurationBase
    {
        private static readonly JsonSerializerSettings IGNORE_NULLS = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, IGNORE_NULLS);
        }
    }
}
