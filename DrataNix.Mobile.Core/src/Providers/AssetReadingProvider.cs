/*
 * Loads, captures and deletes odometer and run-hour readings for one asset through the reading
 * service, and keeps the last list returned in _assetReadings. Capture and delete both replace
 * that cache with the list the service returns. Capture checks the new reading against the cached
 * list, so LoadAllAssetReadings should run for the same asset first. It also holds a detailed
 * asset passed in through SetAssetForAssetReadings so other screens can read it back.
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
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;

namespace DrataNix.Mobile.Core.Providers {
    public class AssetReadingProvider : BaseProvider, IAssetReadingProvider {
        private readonly IAssetReadingService _assetReadingService;

        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        /// <summary>
        /// Readings for a single asset; which asset they belong to is judged from the first
        /// element's AssetId.
        /// </summary>
        private List<AssetReading> _assetReadings;
        private AssetDetailed _assetDetailed;


        public AssetReadingProvider(IAssetReadingService assetReadingService, IUserProvider userProvider, IOrganisationProvider organisationProvider, ILogger logger) : base(logger) {
            _assetReadingService = assetReadingService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Negative ids are rejected, while zero is accepted. Readings are fetched again when
        /// forced, when nothing is cached, or when the cached readings belong to another asset.
        /// </summary>
        public List<AssetReading> LoadAllAssetReadings(int assetId, bool forceRefresh = false) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected()) {
                throw new Exception("No organisation has been selected");
            }

            if (assetId < 0) {
                throw new Exception("Unable to load asset readings for this asset");
            }

            if (forceRefresh || RequiresServiceRefresh(assetId)) {
                _assetReadings = _assetReadingService.GetAllAssetReadings(assetId, _userProvider.GetAccessToken(),
                    _userProvider.GetApiUrl());
            }

            return _assetReadings;
        }

        public List<AssetReading> CaptureAssetReading(AssetReading assetReading) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected()) {
                throw new Exception("No organisation has been selected");
            }

            // The user id is set on the reading before validation. The null-conditional gives null
            // when no user is returned, and that case is rejected only after all the other checks.
            assetReading.CreatedUserId = _userProvider.GetAuthenticatedUser()?.Id;

            if (assetReading.AssetId < 0) {
                throw new Exception("Unable to create a new asset readings for this asset");
            }

            // At least one reading value is required; either one may be null on its own.
            if (assetReading.OdometerReadingMeters == null &&
                assetReading.RunHourReadingSeconds == null) {
                throw new Exception("Provide at least one of the asset readings to capture.");
            }

            // Zero ticks is default(DateTime), so this rejects a reading whose time was never set.
            if (assetReading.TimeUtc.Ticks <= 0) {
                throw new Exception("Date provided is invalid.");
            }

            if (assetReading.TimeUtc > DateTime.UtcNow) {
                throw new Exception("Future dates and times are not valid for an asset reading");
            }

            // Rejects an exact timestamp match, whatever values the existing reading holds.
            if (_assetReadings.Any(r => r.TimeUtc == assetReading.TimeUtc)) {
                throw new Exception("An odometer reading already exists for this date and time");
            }

            // The four checks below keep both counters non-decreasing over time: a later reading
            // may not be smaller, and an earlier one may not be greater. A lifted comparison is
            // false when either side is null, so a reading without an odometer value is never
            // blocked by the odometer checks. Example: existing 10000 m at noon, new 12000 m at
            // 11:00 fails here.
            if (_assetReadings.Any(r => r.TimeUtc > assetReading.TimeUtc && r.OdometerReadingMeters < assetReading.OdometerReadingMeters)) {
                throw new Exception("An odometer reading already exists for this asset with a smaller value at a later date and time.");
            }

            if (_assetReadings.Any(r => r.TimeUtc < assetReading.TimeUtc && r.OdometerReadingMeters > assetReading.OdometerReadingMeters)) {
                throw new Exception("An odometer reading already exists for this asset with a greater value at an earlier date and time.");
            }

            if (_assetReadings.Any(r => r.TimeUtc > assetReading.TimeUtc && r.RunHourReadingSeconds < assetReading.RunHourReadingSeconds)) {
                throw new Exception("A run hour reading already exists for this asset with a smaller value at a later date and time.");
            }

            if (_assetReadings.Any(r => r.TimeUtc < assetReading.TimeUtc && r.RunHourReadingSeconds > assetReading.RunHourReadingSeconds)) {
                throw new Exception("A run hour reading already exists for this asset with a greater value at an earlier date and time.");
            }

            if (assetReading.CreatedUserId == null) {
                throw new Exception("User is not valid.");
            }

            // The list the service returns becomes both the new cache and the result.
            return _assetReadings = _assetReadingService.CaptureAssetReading(assetReading, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        public List<AssetReading> DeleteAssetReading(AssetReading assetReading) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected()) {
                throw new Exception("No organisation has been selected");
            }

            assetReading.CreatedUserId = _userProvider.GetAuthenticatedUser()?.Id;

            if (assetReading.AssetId < 0) {
                throw new Exception("Unable to delete asset readings for this asset");
            }

            if (assetReading.TimeUtc.Ticks <= 0) {
                throw new Exception("Date provided is invalid.");
            }

            // The delete is keyed by asset id and timestamp only, and the list the service returns
            // replaces the cache.
            return _assetReadings = _assetReadingService.DeleteAssetReading(assetReading.AssetId, assetReading.TimeUtc, _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Stores the reference without checks; GetAssetForAssetReadings returns it as is, which is
        /// null until this is called.
        /// </summary>
        public void SetAssetForAssetReadings(AssetDetailed assetDetailed) {
            _assetDetailed = assetDetailed;
        }

        public AssetDetailed GetAssetForAssetReadings() {
            return _assetDetailed;
        }

        /// <summary>
        /// Compares only the first reading's AssetId, so an empty list always forces a fetch.
        /// </summary>
        private bool RequiresServiceRefresh(int assetId) {
            return _assetReadings == null || _assetReadings.Count == 0 || _assetReadings[0].AssetId != assetId;
        }

    }
}
