/*
 * Abstract base that gives derived models an integer version number, which is 0 until set.
 */
namespace DrataNix.Api.Model
{
    public abstract class VersionedBase
    {
        public int VersionNumber { get; set; }
    }
}
