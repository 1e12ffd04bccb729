/*
 * Declares map and view defaults as Set and Get pairs. These cover map type, map renderer type,
 * panning to the asset position and live view label type. They also cover refresh periods for the
 * selected and surrounding assets, the trip history period, and whether map overlays are enabled.
 * Periods are plain ints with no unit in the signature.
 */
using DrataNix.Mobile.Common.Enums;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface ISettingProvider
    {
        void SetDefaultMapType(MapTypes mapType);
        MapTypes GetDefaultMapType();
        void SetDefaultMapRendererType(MapRendererTypes mapRendererType);
        MapRendererTypes GetDefaultMapRendererType();
        void SetDefaultPanToAssetPosition(bool panToAssetPosition);
        bool GetDefaultPanToAssetPosition();
        void SetDefaultLiveViewLabelType(LiveViewLabelTypes liveViewLabelTypes);
        LiveViewLabelTypes GetDefaultLiveViewLabelType();
        void SetDefaultSelectedAssetRefreshPeriod(int refreshPeriod);
        int GetDefaultSelectedAssetRefreshPeriod();
        void SetDefaultSurroundingAssetsRefreshPeriod(int refreshPeriod);
        int GetDefaultSurroundingAssetsRefreshPeriod();
        void SetDefaultTripHistoryPeriod(int historyPeriod);
        int GetDefaultTripHistoryPeriod();
        void SetMapOverlaysEnabled(bool enable);
        bool GetMapOverlaysEnabled();
    }
}
