/*
 * Saves and reads the signed-in user's display and refresh settings in the string store, each
 * under the user's id and its own storage key. Setters write the value as JSON, with enums stored
 * as their integer value. Getters start from a fixed default and replace it with the stored value
 * only when deserialisation succeeds; some also reject numbers outside an allowed range. Every
 * public method throws when no user is authenticated.
 */
using System;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;
using Newtonsoft.Json;

namespace DrataNix.Mobile.Core.Providers
{
    public class SettingProvider : BaseProvider, ISettingProvider
    {
        private readonly IStringClient _stringClient;
        private readonly IUserProvider _userProvider;

        /// <summary>
        /// Allowed trip history range in days, inclusive at both ends; values read outside it fall
        /// back to 7.
        /// </summary>
        private const int _minTripHistoryDays = 1;
        private const int _maxTripHistoryDays = 45;

        public SettingProvider(
            IStringClient stringClient,
            IUserProvider userProvider,
            ILogger logger) : base(logger)
        {
            _stringClient = stringClient;
            _userProvider = userProvider;
        }

        /// <summary>
        /// Stored as the enum's integer, for example a value of 2 is saved as the text 2.
        /// </summary>
        public void SetDefaultMapType(MapTypes mapType)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapType, JsonConvert.SerializeObject((int)mapType));
        }

        /// <summary>
        /// Any exception while reading the stored value is swallowed, leaving Normal as the result.
        /// </summary>
        public MapTypes GetDefaultMapType()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedMapType = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapType);
            var mapType = MapTypes.Normal;
            try
            {
                mapType = DeserializeMapType(serializedMapType);
            }
            catch (Exception)
            {
            }

            return mapType;
        }

        public void SetDefaultMapRendererType(MapRendererTypes mapRendererType)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapsRenderer, JsonConvert.SerializeObject((int)mapRendererType));
        }

        /// <summary>
        /// Falls back to Latest when the stored value cannot be deserialised.
        /// </summary>
        public MapRendererTypes GetDefaultMapRendererType()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedMapRendererType = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapsRenderer);
            var mapRendererType = MapRendererTypes.Latest;
            try
            {
                mapRendererType = DeserializeMapRendererType(serializedMapRendererType);
            }
            catch (Exception)
            {
            }

            return mapRendererType;
        }

        public void SetDefaultPanToAssetPosition(bool panToAssetPosition)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.PanToAssetPosition, JsonConvert.SerializeObject(panToAssetPosition));
        }

        /// <summary>
        /// Returns false unless a stored true can be read back.
        /// </summary>
        public bool GetDefaultPanToAssetPosition()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedPanToAssetPosition = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.PanToAssetPosition);
            var panToAssetPosition = false;
            try
            {
                panToAssetPosition = DeserializePanToAssetPosition(serializedPanToAssetPosition);
            }
            catch (Exception)
            {
            }

            return panToAssetPosition;
        }

        public void SetDefaultLiveViewLabelType(LiveViewLabelTypes liveViewLabelTypes)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.LiveViewLabelType,
                JsonConvert.SerializeObject((int)liveViewLabelTypes));
        }

        /// <summary>
        /// Falls back to None when the stored value cannot be deserialised.
        /// </summary>
        public LiveViewLabelTypes GetDefaultLiveViewLabelType()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedLiveViewAssetLabelTypes =
                _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.LiveViewLabelType);
            var liveViewAssetLabelTypes = LiveViewLabelTypes.None;
            try
            {
                liveViewAssetLabelTypes = DeserializeLiveViewAssetLabelTypes(serializedLiveViewAssetLabelTypes);
            }
            catch (Exception)
            {
            }

            return liveViewAssetLabelTypes;
        }

        /// <summary>
        /// No range check on write; the getter enforces the 10 to 120 range when reading.
        /// </summary>
        public void SetDefaultSelectedAssetRefreshPeriod(int refreshPeriod)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.SelectedAssetRefreshPeriod, JsonConvert.SerializeObject(refreshPeriod));
        }

        /// <summary>
        /// Reads the selected-asset period, falling back to 10 when the stored value is missing,
        /// unreadable or out of range.
        /// </summary>
        public int GetDefaultSelectedAssetRefreshPeriod()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedRefreshPeriod = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.SelectedAssetRefreshPeriod);
            var surroundingAssetsRefreshPeriod = 10;
            try
            {
                surroundingAssetsRefreshPeriod = DeserializeRefreshPeriod(serializedRefreshPeriod);

                // Inclusive range 10 to 120: a stored 5 or 150 reads back as 10, while 60 is
                // returned unchanged.
                if (surroundingAssetsRefreshPeriod < 10 || surroundingAssetsRefreshPeriod > 120)
                    surroundingAssetsRefreshPeriod = 10;
            }
            catch (Exception)
            {
            }

            return surroundingAssetsRefreshPeriod;
        }

        /// <summary>
        /// No range check on write; the getter enforces the 120 to 600 range when reading.
        /// </summary>
        public void SetDefaultSurroundingAssetsRefreshPeriod(int refreshPeriod)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.SurroundingAssetsRefreshPeriod, JsonConvert.SerializeObject(refreshPeriod));
        }

        /// <summary>
        /// Reads the surrounding-assets period, falling back to 120 when the stored value is
        /// missing, unreadable or out of range.
        /// </summary>
        public int GetDefaultSurroundingAssetsRefreshPeriod()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedRefreshPeriod = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.SurroundingAssetsRefreshPeriod);
            var surroundingAssetsRefreshPeriod = 120;
            try
            {
                surroundingAssetsRefreshPeriod = DeserializeRefreshPeriod(serializedRefreshPeriod);

                // Inclusive range 120 to 600: a stored 60 or 900 reads back as 120, while 300 is
                // returned unchanged.
                if (surroundingAssetsRefreshPeriod < 120 || surroundingAssetsRefreshPeriod > 600)
                    surroundingAssetsRefreshPeriod = 120;
            }
            catch (Exception)
            {
            }

            return surroundingAssetsRefreshPeriod;
        }

        /// <summary>
        /// No range check on write; the getter enforces the 1 to 45 day range when reading.
        /// </summary>
        public void SetDefaultTripHistoryPeriod(int historyPeriod)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.TripHistoryPeriod, JsonConvert.SerializeObject(historyPeriod));
        }

        public int GetDefaultTripHistoryPeriod()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedRefreshPeriod = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.TripHistoryPeriod);
            // Default trip time value is 7 days.
            var tripHistoryPeriod = 7;
            try
            {
                // Trip history is a plain integer, so it reuses the refresh-period deserialiser.
                tripHistoryPeriod = DeserializeRefreshPeriod(serializedRefreshPeriod);

                // A stored 0 or 60 reads back as 7, while 30 is returned unchanged.
                if (tripHistoryPeriod < _minTripHistoryDays || tripHistoryPeriod > _maxTripHistoryDays)
                    tripHistoryPeriod = 7;
            }
            catch (Exception)
            {
            }

            return tripHistoryPeriod;
        }

        public void SetMapOverlaysEnabled(bool enable)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapOverlaysEnabled, JsonConvert.SerializeObject(enable));
        }

        /// <summary>
        /// Deserialises inline rather than through a helper; on any failure the result stays false.
        /// </summary>
        public bool GetMapOverlaysEnabled()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedMapOverlaysEnabled = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.MapOverlaysEnabled);
            var mapOverlaysEnabled = false;
            try
            {
                mapOverlaysEnabled = JsonConvert.DeserializeObject<bool>(serializedMapOverlaysEnabled);
            }
            catch (Exception)
            {
            }

            return mapOverlaysEnabled;
        }

        /// <summary>
        /// These helpers do no checking of their own; any exception they throw is caught by the
        /// calling getter, which keeps its default.
        /// </summary>
        private static MapTypes DeserializeMapType(string serializedMapType)
        {
            var mapType = JsonConvert.DeserializeObject<MapTypes>(serializedMapType);
            return mapType;
        }

        private static MapRendererTypes DeserializeMapRendererType(string serializedMapRendererType)
        {
            var mapRendererType = JsonConvert.DeserializeObject<MapRendererTypes>(serializedMapRendererType);
            return mapRendererType;
        }

        /// <summary>
        /// Shared by both refresh-period getters and the trip history getter, each applying its own
        /// range afterwards.
        /// </summary>
        private static int DeserializeRefreshPeriod(string serializedRefreshPeriod)
        {
            var refreshPeriod = JsonConvert.DeserializeObject<int>(serializedRefreshPeriod);
            return refreshPeriod;
        }

        private static bool DeserializePanToAssetPosition(string serializedPanToAssetPosition)
        {
            var hideSideMenuAfterSelectingAssetInSearch = JsonConvert.DeserializeObject<bool>(serializedPanToAssetPosition);
            return hideSideMenuAfterSelectingAssetInSearch;
        }

        private static LiveViewLabelTypes DeserializeLiveViewAssetLabelTypes(string serializedLiveViewSurrLabelTypes)
        {
            var liveViewAssetLabelTypes = JsonConvert.DeserializeObject<LiveViewLabelTypes>(serializedLiveViewSurrLabelTypes);
            return liveViewAssetLabelTypes;
        }
    }
}
