/*
 * Supplies telemetry for charts: an asset's IO maps with a speed entry added in front, and a time
 * series for a chosen map over a date range. LoadAssetIOData chooses a source from the map's
 * shape. A DigitalMap selects digital data, and having neither DigitalMap nor GeneralMap selects
 * analog data for the map's Id. Any other map, including the added speed entry, selects speed
 * data. The selected asset and the last loaded maps are kept in fields for screens to read back,
 * and the asset list comes from the asset provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model;
using NumberFormatInfo = System.Globalization.NumberFormatInfo;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Core.Providers {
    public class AssetTelemetryProvider : BaseProvider, IAssetTelemetryProvider {
        private readonly IAssetService _assetService;
        private readonly IAssetProvider _assetProvider;

        private readonly IUserProvider _userProvider;

        private Model.Asset _asset;
        /// <summary>
        /// Last result of LoadAssetIOMap, speed entry included; null until that method runs.
        /// </summary>
        private List<AssetIOBaseMap> _assetIOMaps;

        public AssetTelemetryProvider(IAssetService assetService, IAssetProvider assetProvider, IUserProvider userProvider, ILogger logger) : base(logger) {
            _assetService = assetService;
            _assetProvider = assetProvider;
            _userProvider = userProvider;
        }

        public List<AssetIOBaseMap> LoadAssetIOMap(int assetId) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            _assetIOMaps = _assetService.AssetIOMapGet(assetId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            // The speed entry is inserted at index 0 so it comes first. Its conversion factor
            // turns km/h into mph when the user prefers imperial distance, and is 1 otherwise. It
            // has a GeneralMap and no DigitalMap, so LoadAssetIOData sends it to the speed branch.
            _assetIOMaps.Insert(0, new AssetIOBaseMap {
                Name = "Speed",
                Id = 255,
                GeneralMap = new AssetGeneralMap {
                    GeneralTypeId = AssetGeneralMap.AssetGeneralMapTypeEnum.General,
                    ConversionFactor =
                        _userProvider.GetAuthenticatedUser().UseImperialDistance ? UnitConverters.KilometersToMiles(1) : 1,
                    ConversionOffset = 0,
                    Decimals = 2,
                    Unit = _userProvider.GetAuthenticatedUser().UseImperialDistance ? "mph" : "km/h"
                }
            });

            return _assetIOMaps;
        }

        public List<AssetIOData> LoadAssetIOData(int assetId, AssetIOBaseMap assetIOBaseMap, DateTime startDate,
            DateTime endDate) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            // Both date bounds are converted to UTC before each service call. The digital request
            // passes no map Id, while the analog request passes the map's Id.
            if (IsAssetIOMapDigital(assetIOBaseMap)) {
                return _assetService.AssetDigitalDataGet(assetId, startDate.ToUniversalTime(),
                    endDate.ToUniversalTime(), _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            }

            if (IsAssetIOMapAnalog(assetIOBaseMap)) {
                return _assetService.AssetAnalogDataGet(assetId, assetIOBaseMap.Id, startDate.ToUniversalTime(), endDate.ToUniversalTime(),
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            }

            var speedData = _assetService.AssetSpeedDataGet(assetId, startDate.ToUniversalTime(), endDate.ToUniversalTime(),
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            var list = speedData.Select(generalData => new AssetIOData
                    {DateTimeLocal = generalData.DateTimeLocal, Value = generalData.Value})
                .ToList();

            // Speed series are trimmed to the span between the first and last non-zero values,
            // then padded with a zero point 10% of that span before and after. Example: values
            // 0,0,5,3,0,7,0 keep 5,3,0,7, and if those span 10:00 to 10:50, zeros are added at
            // 9:55 and 10:55. An empty or all-zero series is returned unchanged.
            var startIndex = list.FindIndex(item => item.Value != 0);
            var endIndex = list.FindLastIndex(item => item.Value != 0);
            if (startIndex == -1 || endIndex == -1) {
                return list;
            }

            // The tail is removed before the head so that endIndex still points at the same
            // element.
            list.RemoveRange(endIndex + 1, list.Count - endIndex - 1);
            list.RemoveRange(0, startIndex);

            // A single non-zero point gives a zero span, so both added zero points share its time.
            var timeDifference = (list[list.Count - 1].DateTimeLocal - list[0].DateTimeLocal).Value;

            var dateBuffer = TimeSpan.FromMilliseconds(timeDifference.TotalMilliseconds * 0.1);

            list.Insert(list.Count,
                new AssetIOData {DateTimeLocal = list[list.Count - 1].DateTimeLocal + dateBuffer, Value = 0});
            list.Insert(0, new AssetIOData {DateTimeLocal = list[0].DateTimeLocal - dateBuffer, Value = 0});

            return list;
        }

        public void SetAssetForTelemetry(Model.Asset asset) {
            _asset = asset;
        }

        public Model.Asset GetAssetForTelemetry() {
            return _asset;
        }

        public List<Model.Asset> GetAssetsForTelemetry(bool forceRefresh = false) {
            return _assetProvider.LoadAll(forceRefresh);
        }

        public List<AssetIOBaseMap> GetAssetIOMapsForTelemetry() {
            return _assetIOMaps;
        }

        public bool IsAssetIOMapDigital(AssetIOBaseMap map) {
            return map.DigitalMap != null;
        }

        public bool IsAssetIOMapAnalog(AssetIOBaseMap map) {
            // Analog means having neither map, so a map with both a DigitalMap and a GeneralMap
            // counts as digital.
            return map.DigitalMap == null && map.GeneralMap == null;
        }
    }
}
