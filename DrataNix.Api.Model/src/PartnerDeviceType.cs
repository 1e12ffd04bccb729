/*
 * Pairs a short device type id with a display name that overrides the default name.
 */
namespace DrataNix.Api.Model
{
    public class PartnerDeviceType
    {
        public short DeviceTypeId { get; set; }
        public string DeviceTypeNameOverride { get; set; }
    }
}
