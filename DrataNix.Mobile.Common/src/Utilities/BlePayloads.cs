/*
 * Holds fixed two-byte prefixes, one per named BLE beacon format or vendor, as shared public
 * static arrays.
 */
namespace DrataNix.Mobile.Common.Utilities
{
  // Payload is from start of manufacturer data
  public class BlePayloads
  {
    public static byte[] EddystoneManufacturer = new byte[] { 0xFE, 0xAA };
    public static byte[] iBeaconManufacturer = new byte[] { 0x4C, 0x00 };
    public static byte[] ValvaLorManufacturer = new byte[] { 0x4F, 0x06 };
    public static byte[] MicrosoftManufacturer = new byte[] { 0x06, 0x00 };
  }
}
