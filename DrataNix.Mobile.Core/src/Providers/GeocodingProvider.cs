/*
 * Supplies a geocoding API key and turns free-text queries into geocoded addresses through the
 * geocoding service. The key is cached in device storage under one key with no user id, so all
 * users share it. It is fetched from the server only when the stored value is null or empty, and
 * ResetGeocodingApiKey forces that refetch by storing an empty string.
 */
using System;
using System.Text.RegularExpressions;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class GeocodingProvider : BaseProvider, IGeocodingProvider
    {
        private readonly IGeocodingService _geocodingService;
        private readonly IStringClient _stringClient;
        private readonly IUserProvider _userProvider;

        public GeocodingProvider(IGeocodingService geocodingService, IStringClient stringClient,
            IUserProvider userProvider, ILogger logger) : base(logger)
        {
            _geocodingService = geocodingService;
            _stringClient = stringClient;
            _userProvider = userProvider;
        }

        public string LoadGeocodingApiKey()
        {
            var key = _stringClient.Load(StorageKeys.GoogleGeocodingApiKey);
            if (!string.IsNullOrEmpty(key))
            {
                return key;
            }

            // Sign-in is needed only when the key has to be fetched; a stored key is returned even
            // when nobody is signed in.
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            var apiKey = _geocodingService.LoadGeocodeApiKey(_userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            _stringClient.Save(StorageKeys.GoogleGeocodingApiKey, apiKey);
            return apiKey;
        }

        public void ResetGeocodingApiKey()
        {
            _stringClient.Save(StorageKeys.GoogleGeocodingApiKey, string.Empty);
        }

        /// <summary>
        /// The caller supplies the token, and no sign-in check is made here.
        /// </summary>
        public GeocodingAddress LoadGeocodingAddress(string query, string token)
        {
            var address = _geocodingService.LoadGeocode(FormatQuery(query), token);
            return address;
        }

        /// <summary>
        /// Each whitespace character becomes a plus sign, so "10 Main  St" becomes "10+Main++St".
        /// </summary>
        private static string FormatQuery(string query)
        {
            return Regex.Replace(query, @"\s", "+");
        }
    }
}
