/*
 * Wraps one token string; its lowercase property name is also its JSON key.
 */
namespace DrataNix.Api.Model
{
    public class Credential
    {
        public string token { get; set; }
    }
}
