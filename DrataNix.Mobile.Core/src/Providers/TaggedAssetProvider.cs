/*
 * Keeps an in-memory cache of an organisation's detailed tagged assets, fetched through the tagged
 * asset service after checks for authentication, a selected organisation and internet access.
 * LoadAllTaggedAssets fills the cache only when forced or when it is still null.
 * LoadDetailedTaggedAsset then reads single assets from that shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Core.Providers
{
    public class TaggedAssetProvider : BaseProvider, ITaggedAssetProvider
    {
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly ITaggedAssetService _taggedAssetService;
        /// <summary>
        /// Shared by both public methods; only a null value triggers an automatic reload, so an
        /// empty list returned by the service stays cached.
        /// </summary>
        private List<TaggedAssetDetailed> _detailedTaggedAssets;
        public TaggedAssetProvider(ITaggedAssetService taggedAssetService,
            IUserProvider userProvider, IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _taggedAssetService = taggedAssetService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        public List<TaggedAssetDetailed> LoadAllTaggedAssets(bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }
            // Offline callers get a fresh empty list while the cache is left untouched.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return new List<TaggedAssetDetailed>();
            }

            if (forceRefresh || TaggedAssetsRequireRefresh())
            {
                _detailedTaggedAssets = _taggedAssetService.LoadDetailedTaggedAssets(_organisationProvider.GetCurrentOrganisation().Id,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            }

            // Covers a null result from the service.
            return _detailedTaggedAssets ?? new List<TaggedAssetDetailed>();
        }

        public TaggedAssetDetailed LoadDetailedTaggedAsset(int taggedAssetId, bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                // The returned list is discarded; this call only repopulates the cache, and
                // offline it leaves the old cache in place.
                LoadAllTaggedAssets(true);
            }

            // Null when nothing was ever loaded or no asset matches; with duplicate AssetIds the
            // first one wins.
            return _detailedTaggedAssets?.FirstOrDefault(t => t.AssetId == taggedAssetId);

        }

        private bool TaggedAssetsRequireRefresh()
        {
            return _detailedTaggedAssets == null;
        }
    }
}
