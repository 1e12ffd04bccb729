/*
 * Contract for presenting a driver id over Bluetooth LE. It exposes the service and characteristic
 * UUIDs, the driver, the target asset, the origin and a pre-shared key. It also provides steps to
 * build a payload and then encrypt it with a session nonce.
 */
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IBleDriverIdProvider
    {
        string DmServiceBleDriverIdUuid { get; }
        string DmCharNonceUuid { get; }
        string DmCharIdUuid { get; }
        string DmCharIndicatorUuid { get; }

        DrataNix.Api.Model.v3.Driver GetDriver();
        void SetAssetForDriverID(Asset assetId);
        Asset GetAssetForDriverID();

        void SetOrigin(BleDriverIdOrigin origin);
        BleDriverIdOrigin GetOrigin();
        byte[] GetPSK();
        byte[] BuildPayload(byte[] target, byte[] driverID);
        byte[] Encrypt(byte[] payload, byte[] sessionNonce);
    }
}
