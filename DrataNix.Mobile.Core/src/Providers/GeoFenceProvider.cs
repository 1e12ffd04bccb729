/*
 * Guards geo-fence lookups behind an authenticated user and a selected organisation, then fetches
 * fences through the geo-fence service using the current organisation id, the user's access token
 * and API URL. The full organisation list is cached in memory and refetched only when the cache no
 * longer fits the current organisation. Bounded lookups go straight to the service every time. A
 * separate in-memory flag records whether fences should be drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class GeoFenceProvider : BaseProvider, IGeoFenceProvider
    {
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly IGeoFenceService _geoFenceService;

        /// <summary>
        /// Cached result of the last full load; the organisation it belongs to is read back from
        /// its first entry.
        /// </summary>
        private List<GeoFence> _geoFences;

        /// <summary>
        /// In-memory only and false until SetGeoFenceVisibility is called, so each new instance
        /// starts with fences hidden.
        /// </summary>
        private bool _shouldShowGeoFence = false;

        public GeoFenceProvider(
            IGeoFenceService geoFenceService,
            IUserProvider userProvider,
            IOrganisationProvider organisationProvider,
            ILogger logger)
            : base(logger)
        {
            _geoFenceService = geoFenceService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Throws if no user is signed in or no organisation is selected, then returns the cached
        /// list, fetching it first when GeoFenceRequiresRefresh says so.
        /// </summary>
        public List<GeoFence> LoadGeoFences()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            if (!_organisationProvider.HasOrganisationBeenSelected())
                throw new Exception("No organisation has been selected");

            if (GeoFenceRequiresRefresh())
                _geoFences = _geoFenceService.LoadGeoFences(_organisationProvider.GetCurrentOrganisation().Id, _userProvider.GetAccessToken(),
                    _userProvider.GetApiUrl());

            return _geoFences;
        }
        
        /// <summary>
        /// Never cached: each call hits the service with the bounds, the ids to exclude and the
        /// topX limit, after the same two guards as LoadGeoFences.
        /// </summary>
        public List<GeoFence> LoadGeoFencesInBounds(List<int> excludeGeoFenceIDs, int minLat,  int minLong, int maxLat, int maxLong, int topX)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            if (!_organisationProvider.HasOrganisationBeenSelected())
                throw new Exception("No organisation has been selected");

            var geoFencesInBounds = _geoFenceService.LoadGeoFencesInBounds(_organisationProvider.GetCurrentOrganisation().Id, excludeGeoFenceIDs, minLat, minLong,
                    maxLat, maxLong, topX, _userProvider.GetAccessToken(),
                    _userProvider.GetApiUrl());

            return geoFencesInBounds;
        }

        public void SetGeoFenceVisibility(bool shouldShowGeoFence)
        { 
            _shouldShowGeoFence = shouldShowGeoFence;  
        }

        public bool ShouldRenderGeoFences()
        {
            return _shouldShowGeoFence;
        }

        /// <summary>
        /// An empty list counts as stale, so an organisation with no fences is refetched on every
        /// call; otherwise a cache of organisation 5 is refetched once the current organisation
        /// becomes 7.
        /// </summary>
        private bool GeoFenceRequiresRefresh()
        {
            return (_geoFences == null || _geoFences.Count <= 0 || (_organisationProvider.GetCurrentOrganisation().Id !=_geoFences.First().OrganisationId));
        }

    }
}
