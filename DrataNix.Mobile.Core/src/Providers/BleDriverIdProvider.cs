using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    /// <summary>
    /// Provider class for Bluetooth Driver Identification
    /// </summary>
    public class BleDriverIdProvider : BaseProvider, IBleDriverIdProvider
    {
        /// <summary>
        /// Holds per-instance state (bound asset, cached key, origin) that callers set before
        /// BuildPayload and Encrypt read it.
        /// </summary>
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        // Binds an asset to the request for driver ID
        private Asset _asset;

        // Caches the pre-shared key
        private byte[] _mPSK;

        // Holds the origin code
        private BleDriverIdOrigin _origin;

        /// <summary>Service UUID</summary>
        /// <remarks>
        /// 4469 6769 7461 6c20 4d61 7474 6572 0a00
        /// </remarks>
        public string DmServiceBleDriverIdUuid => "44696769-7461-6c20-4d61-747465720a00";
        /// <summary>Nonce Characteristic UUID</summary>
        /// <remarks>
        /// 4469 6769 7461 6c20 4d61 7474 6572 0a01
        /// </remarks>
        public string DmCharNonceUuid => "44696769-7461-6c20-4d61-747465720a01";
        /// <summary>ID Characteristic UUID</summary>
        /// <remarks>
        /// 4469 6769 7461 6c20 4d61 7474 6572 0a02
        /// </remarks>
        public string DmCharIdUuid => "44696769-7461-6c20-4d61-747465720a02";
        /// <summary>Indicator Characteristic UUID</summary>
        /// <remarks>
        /// 4469 6769 7461 6c20 4d61 7474 6572 0a03
        /// </remarks>
        public string DmCharIndicatorUuid => "44696769-7461-6c20-4d61-747465720a03";

        // AES Key Size
        private const int _aesKeySize = 0x100;  // 256-bit (32 bytes)

        // AES Block Size
        private const int _aesBlockSize = 0x80; // 128-bit (16 bytes)

        public BleDriverIdProvider(IUserProvider userProvider, IOrganisationProvider organisationProvider,
            ILogger logger)
            : base(logger)
        {
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Get driver info for active Bluetooth driver ID
        /// </summary>
        /// <returns>Driver</returns>
        public Driver GetDriver()
        {
            var _userDriverId = _userProvider.GetAuthenticatedUser().DriverId;
            // Cast to int so it compares with the driver's SerialNumberType.
            var _bleDriverIdType = (int)SerialNumberTypeEnum.BluetoothLE;
            // Null when there is no organisation info, no driver list, or no Bluetooth LE driver
            // entry for the user's driver ID.
            return _organisationProvider.GetCurrentOrganisationInfo()?.Drivers?.FirstOrDefault(a => a.DriverId == _userDriverId && a.SerialNumberType == _bleDriverIdType);
        }

        /// <summary>
        /// Bind an asset to the request for driver ID
        /// </summary>
        /// <param name="asset">Asset</param>
        public void SetAssetForDriverID(Asset asset)
        {
            _asset = asset;
        }

        /// <summary>
        /// Get asset for active driver ID
        /// </summary>
        public Asset GetAssetForDriverID()
        {
            return _asset;
        }

        /// <summary>
        /// Set the origin code
        /// </summary>
        /// <param name="origin">Origin</param>
        public void SetOrigin(BleDriverIdOrigin origin)
        {
            _origin = origin;
        }

        /// <summary>
        /// Get the origin code
        /// </summary>
        /// <returns>BleDriverIdOrigin</returns>
        public BleDriverIdOrigin GetOrigin()
        {
            return _origin;
        }

        /// <summary>
        /// Get the PSK from the current organisation info
        /// </summary>
        /// <returns>Array of 32 bytes for the AES key, or null if the key has the wrong length</returns>
        public byte[] GetPSK()
        {
            var snPsk = _organisationProvider.GetCurrentOrganisationInfo().OrganisationKey;

            // Convert hex string to byte array
            var result = new List<byte>();

            // Two hex characters per byte, so a 64-character key gives 32 bytes. An odd-length
            // string makes Substring throw on its last character, and non-hex text makes
            // Convert.ToByte throw.
            for (var i = 0; i < snPsk.Length; i += 2)
            {
                var hex = snPsk.Substring(i, 2);
                result.Add(Convert.ToByte(hex, 16));
            }

            // Ensure the correct length
            if (result.Count != 32)
            {
                // A wrong-length key returns null and leaves any key cached by an earlier call in
                // place.
                return null;
            }

            // Encrypt reads this cached key, so GetPSK must succeed before Encrypt is called.
            _mPSK = result.ToArray();
            return _mPSK;
        }

        /// <summary>
        /// Build a payload packet and buffer it into the passed-in array
        /// The basic payload consists of the following elements:
        ///   - 8-byte UNIXTIME seconds
        ///   - 5-byte DriverID
        ///   - 1-byte origin
        ///   - 2-byte Fletcher's checksum of the preceding 14 bytes
        /// </summary>
        /// <param name="target">Destination byte buffer</param>
        /// <param name="driverID">Driver ID</param>
        public byte[] BuildPayload(byte[] target, byte[] driverID)
        {
            // Create timestamp and copy it into the buffer
            var tsSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // BitConverter uses the platform byte order, and the receiver must read the 8 bytes in
            // that same order.
            var ts = BitConverter.GetBytes(tsSeconds);
            Buffer.BlockCopy(ts, 0, target, 0, 8);

            // Copy driverID
            Buffer.BlockCopy(driverID, 0, target, 8, 5);

            // Create 14-byte buffer for the checksum input
            var dmData = new byte[14];

            // Origin goes at offset 13, right after the driver ID at offsets 8 to 12. It must be
            // written before the copy below so the checksum covers it. target must hold at least
            // 16 bytes.
            switch (_origin)
            {
                case BleDriverIdOrigin.AssetList:
                    target[13] = 0x01;
                    break;
                case BleDriverIdOrigin.Checklists:
                    target[13] = 0x02;
                    break;
                default:
                    target[13] = 0x00;
                    break;
            }

            // Checksum input is bytes 0 to 13: timestamp, driver ID and origin.
            Buffer.BlockCopy(target, 0, dmData, 0, 14);

            // Get Fletcher's Checksum for the 14 bytes, unsigned vs signed does not matter - (ushort)firstByte | (secondByte << 8)
            var fc = FletchersCalc(dmData);

            // Copy FC into the big buffer
            Buffer.BlockCopy(BitConverter.GetBytes(fc), 0, target, 14, 2);

            return target;
        }

        /// <summary>
        /// Encrypt the ID payload with a session nonce using the pre-configured key
        /// </summary>
        /// <param name="payload">UNIXTIME, driverId and origin</param>
        /// <param name="sessionNonce">random session nonce generated by the phone</param>
        /// <returns>Encrypted payload to be sent over BT</returns>
        public byte[] Encrypt(byte[] payload, byte[] sessionNonce)
        {
            // This buffer is replaced by the TransformFinalBlock result below.
            var encReadyNonce = new byte[16];
            var xorData = new byte[16];

            // First encrypt the SN with the PSK
            using (var aes = new AesManaged
            {
                KeySize = _aesKeySize,
                BlockSize = _aesBlockSize,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None,
                Key = _mPSK
            })
            {
                using (var encryptor = aes.CreateEncryptor())
                {
                    // With no padding, exactly one 16-byte block of the nonce is encrypted, so
                    // sessionNonce needs at least 16 bytes.
                    encReadyNonce = encryptor.TransformFinalBlock(sessionNonce, 0, 16);
                }
            }

            // Now XOR the result with the 16-byte payload
            // The output is xorData which will be sent to the peripheral
            for (var i = 0; i < 16; i++)
            {
                // payload needs at least 16 bytes, which BuildPayload's output has exactly. XOR is
                // its own inverse, so XORing again with the same encrypted nonce restores the
                // payload.
                xorData[i] = (byte)(payload[i] ^ encReadyNonce[i]);
            }

            return xorData;
        }

        /// <summary>
        /// Fletcher's checksum
        /// </summary>
        /// <param name="data">Byte array of data to test</param>
        /// <returns>UInt16 Fletcher's checksum</returns>
        private ushort FletchersCalc(byte[] data)
        {
            // The int sums are masked only at the end. For 14 bytes they stay small: sum1 at most
            // 14 × 255 = 3570, sum2 at most 255 × 105 = 26775.
            int sum1 = 0;
            int sum2 = 0;

            foreach (var value in data)
            {
                sum1 += value;
                sum2 += sum1;
            }

            // Low byte is sum1 mod 256 and high byte is sum2 mod 256. Example: data {1, 2} gives
            // sum1 = 3 and sum2 = 1 + 3 = 4, so the result is 0x0403.
            return (ushort)((sum1 & 0xFF) | ((sum2 & 0xFF) << 8));
        }
    }
}
