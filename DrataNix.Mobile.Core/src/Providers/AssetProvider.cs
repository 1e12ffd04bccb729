/*
 * Loads an organisation's assets and one detailed asset from the asset service. It caches the list
 * in _assets and the detailed asset in _asset, and copies each fetched list into per-user local
 * storage through the asset client so it can be served when there is no internet access. The
 * alert, recovery-mode and immobiliser commands act on whichever asset was last set by
 * LoadDetailed or UpdateAssetDetails, so one of those must run first. Every public method first
 * requires an authenticated user, and remote calls pass that user's access token and API URL.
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
    public class AssetProvider : BaseProvider, IAssetProvider {
        private readonly IAssetService _assetService;

        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly IAssetClient _assetClient;

        /// <summary>
        /// Cached asset list, treated as stale when null or empty; it is replaced only after an
        /// online fetch returns a non-null result.
        /// </summary>
        private List<Model.Asset> _assets;
        /// <summary>
        /// Detailed asset last fetched or updated; it acts as the selected asset, and the command
        /// methods send its Id.
        /// </summary>
        private AssetDetailed _asset;


        public AssetProvider(IAssetService assetService, IUserProvider userProvider, IOrganisationProvider organisationProvider, IAssetClient assetClient, ILogger logger) : base(logger) {
            _assetService = assetService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
            _assetClient = assetClient;
        }

        /// <summary>
        /// Checks run in a fixed order: authentication, selected organisation, connectivity, then
        /// cache. Without internet the local copy is returned even when forceRefresh is true. If
        /// the service returns null, the previous cache (possibly null) is returned and local
        /// storage is left untouched.
        /// </summary>
        public List<Model.Asset> LoadAll(bool forceRefresh = false) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected()) {
                throw new Exception("No organisation has been selected");
            }

            if (Connectivity.NetworkAccess != NetworkAccess.Internet) {
                return LoadOfflineAll();
            }

            if (!forceRefresh && !AssetsRequireRefresh()) {
                return _assets;
            }

            var assets = _assetService.AssetsGet(_organisationProvider.GetCurrentOrganisation().Id, false,
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            if (assets == null) {
                return _assets;
            }

            // The new list replaces the cache before storage is rewritten, so the returned list is
            // the fetched one even if saving fails part way.
            _assets = assets.Select(x => new Model.Asset(x)).ToList();

            var userId = _userProvider.GetAuthenticatedUser().Id;

            // Storage for this user is cleared before re-saving, so assets no longer returned by
            // the service do not remain offline. This step is reached only after a non-null fetch,
            // so a failed fetch keeps the old offline copy.
            _assetClient.DeleteAll(userId);

            foreach (var asset in _assets)
                _assetClient.Save(userId, new Common.Models.Asset {
                    AssetId = asset.Id,
                    AssetTypeId = asset.AssetTypeId,
                    Name = asset.Name,
                    DeviceSerial = asset.DeviceSerial
                });

            return _assets;
        }

        /// <summary>
        /// Refetches only when forced, or when the cached detailed asset is absent or has a
        /// different Id. For example, loading 7 and then 7 again makes one service call, while 7
        /// then 9 makes two. The user's number format and imperial-distance flag are fixed into the
        /// model at fetch time.
        /// </summary>
        public AssetDetailed LoadDetailed(int assetId, bool forceRefresh = false) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            var user = _userProvider.GetAuthenticatedUser();

            if (forceRefresh || AssetRequiresRefresh(assetId)) {
                _asset = new AssetDetailed(
                    _assetService.AssetGet(assetId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl()),
                    user.NumberFormatInfo, user.UseImperialDistance);
            }

            return _asset;
        }

        /// <summary>
        /// Targets the selected asset's Id rather than an argument, and throws if no detailed asset
        /// has been loaded or updated yet.
        /// </summary>
        public void SetMovementAlert() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Movement alert set");
            _assetService.MovementAlertPost(_asset.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        public void RemoveMovementAlert() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Movement alert cleared");
            _assetService.MovementAlertDelete(_asset.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        /// <summary>
        /// expiryTimeSeconds is passed to the service unchanged, null included.
        /// </summary>
        public void EnterRecoveryMode(uint? expiryTimeSeconds) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Recovery mode set");
            _assetService.RecoveryModePost(_asset.Id, expiryTimeSeconds, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        public void LeaveRecoveryMode() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Recovery mode cleared");
            _assetService.RecoveryModeDelete(_asset.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Reads one asset from the user's local storage and wraps it in a Model.Asset built from
        /// an empty API asset, then sets Id, type and name on it.
        /// </summary>
        public Model.Asset LoadOffline(int assetId) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            var asset = _assetClient.Load(_userProvider.GetAuthenticatedUser().Id, assetId);

            return new Model.Asset(new DrataNix.Api.Model.v2.Asset()) {
                Id = asset.AssetId,
                AssetTypeId = asset.AssetTypeId,
                Name = asset.Name
            };
        }

        /// <summary>
        /// Returns the in-memory list whenever it is non-empty and reads local storage only when
        /// the cache is null or empty. The list built from storage is not stored back into _assets,
        /// so the next call reads storage again.
        /// </summary>
        public List<Model.Asset> LoadOfflineAll() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!AssetsRequireRefresh()) {
                return _assets;
            }

            var assets = _assetClient.LoadAll(_userProvider.GetAuthenticatedUser().Id);

            return assets.Select(asset =>
                    new Model.Asset(new DrataNix.Api.Model.v2.Asset()) {
                        Id = asset.AssetId,
                        AssetTypeId = asset.AssetTypeId,
                        Name = asset.Name,
                        DeviceSerial = asset.DeviceSerial
                    })
                .ToList();
        }

        /// <summary>
        /// Always reads storage, filtered by type id in the asset client, and ignores the in-memory
        /// cache.
        /// </summary>
        public List<Model.Asset> LoadOfflineByType(int assetTypeId) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            var assets = _assetClient.LoadByType(_userProvider.GetAuthenticatedUser().Id, assetTypeId);

            return assets.Select(asset =>
                    new Model.Asset(new DrataNix.Api.Model.v2.Asset()) {
                        Id = asset.AssetId,
                        AssetTypeId = asset.AssetTypeId,
                        Name = asset.Name
                    })
                .ToList();
        }

        public void ActivateImmobiliser() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Immobiliser activated");
            _assetService.ImmobiliserPost(_asset.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        public void DeactivateImmobiliser() {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            Logger.LogEvent("AssetProv: Immobiliser deactivated");
            _assetService.ImmobiliserDelete(_asset.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        /// <summary>
        /// setActive chooses both the logged text and the flag sent to the service. A null
        /// secondsToScheduledStart is rejected before any call, while zero is accepted.
        /// </summary>
        public void SetScheduledImmobilisation(bool setActive, uint? secondsToScheduledStart) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            if (!secondsToScheduledStart.HasValue) {
                throw new Exception($"Invalid scheduled {(setActive ? "start" : "end")} time for immobilisation");
            }

            Logger.LogEvent($"AssetProv: Scheduled Immobilisation {(setActive ? "set" : "clear")}");
            _assetService.ScheduledImmobilisationPost(_asset.Id, secondsToScheduledStart.Value, setActive, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Same checks as scheduled immobilisation: a null duration throws before logging or
        /// calling the service.
        /// </summary>
        public void SetTimedImmobilisation(bool setActive, uint? secondsToImmobiliseEnd) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            if (!HasAssetBeenSelected()) {
                throw new Exception("No asset has been selected");
            }

            if (!secondsToImmobiliseEnd.HasValue) {
                throw new Exception("Invalid time for immobilisation");
            }

            Logger.LogEvent($"AssetProv: Timed Immobilisation {(setActive ? "Activate" : "Deactivate")}");
            _assetService.TimedImmobilisationPost(_asset.Id, secondsToImmobiliseEnd.Value, setActive, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Acts on the given assetId rather than the selected asset, so it needs no earlier
        /// LoadDetailed.
        /// </summary>
        public void EnableAsset(int assetId, bool enable) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }
            
            Logger.LogEvent(string.Format("AssetProv: Enable asset = {0}", enable));
            _assetService.EnablePost(assetId, enable, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }
        
        /// <summary>
        /// Posts the details and makes the service's response the selected asset, so later commands
        /// target assetId even if a different asset was loaded before.
        /// </summary>
        public AssetDetailed UpdateAssetDetails(int assetId, AssetDetails assetDetails) {
            if (!_userProvider.IsAuthenticated()) {
                throw new UserNotAuthenticatedException();
            }

            var user = _userProvider.GetAuthenticatedUser();

            _asset = new AssetDetailed(
                _assetService.AssetDetailsPost(assetId, assetDetails, _userProvider.GetAccessToken(), _userProvider.GetApiUrl()),
                user.NumberFormatInfo, user.UseImperialDistance);

            return _asset;
        }

        private bool HasAssetBeenSelected() {
            return _asset != null;
        }

        /// <summary>
        /// True when nothing is cached or when the cache holds a different asset.
        /// </summary>
        private bool AssetRequiresRefresh(int assetId) {
            return _asset == null || _asset.Id != assetId;
        }

        /// <summary>
        /// An empty list counts as stale, so an organisation with no assets is fetched again on
        /// every online LoadAll call.
        /// </summary>
        private bool AssetsRequireRefresh() {
            return _assets == null || _assets.Count == 0;
        }
    }
}
