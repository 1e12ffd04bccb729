/*
 * Names the active and inactive states of a digital channel, with an optional inversion flag.
 */
namespace DrataNix.Api.Model
{
    public class AssetDigitalMap
    {
        public string ActiveStateName { get; set; }
        public string InactiveStateName { get; set; }
        public bool? InvertStates { get; set; }

        public bool IsInput(byte Id)
        {
            // Tests the top bit of Id: 0x81 returns true and 0x01 returns false.
            return (Id & 0x80) > 0;
        }
    }
}
