/*
 * Keeps track of the user's chosen organisation and its details, and answers which features that
 * organisation has turned on. The chosen organisation is saved as JSON in the string store under
 * the user's id; the organisation details are saved under a key with no user id. The list of
 * organisations with assets and the last loaded details are also held in fields on this instance.
 * Every public method that reads or writes storage or loads data throws when no user is
 * authenticated. The feature checks read only the details field, so they answer false until
 * LoadCurrentOrganisationInfo has run on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using Newtonsoft.Json;
using Functionalities = DrataNix.Api.Model.Enums.OrganisationFunctionalityIds;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using OrganisationInfo = DrataNix.Api.Model.v3.OrganisationInfo;

namespace DrataNix.Mobile.Core.Providers
{
    public class OrganisationProvider : BaseProvider, IOrganisationProvider
    {
        private readonly IOrganisationService _organisationService;

        private readonly IStringClient _stringClient;
        private readonly IUserProvider _userProvider;

        /// <summary>
        /// Only organisations whose asset count is above zero are kept here.
        /// </summary>
        private List<Organisation> _organisations;
        /// <summary>
        /// Set only by LoadCurrentOrganisationInfo; the feature checks read this field rather than
        /// storage.
        /// </summary>
        private OrganisationInfo _organisationInfo;

        public OrganisationProvider(
            IOrganisationService organisationService,
            IStringClient stringClient,
            IUserProvider userProvider,
            ILogger logger) : base(logger)
        {
            _organisationService = organisationService;
            _stringClient = stringClient;
            _userProvider = userProvider;
        }

        /// <summary>
        /// A null organisation is saved as null, which is how ClearCurrentOrganisation removes the
        /// selection.
        /// </summary>
        public void SetCurrentOrganisation(Organisation organisation)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedOrganisation = SerializeOrganisation(organisation);
            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.CurrentOrganisation, serializedOrganisation);
        }

        public void SetCurrentOrganisationInfo(OrganisationInfo organisationInfo)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedOrganisationInfo = SerializeOrganisationInfo(organisationInfo);
            // Stored without a user id, so one saved value is shared whoever is signed in.
            _stringClient.Save(StorageKeys.CurrentOrganisationInfo, serializedOrganisationInfo);
        }


        /// <summary>
        /// Goes through SetCurrentOrganisation, so it too requires an authenticated user.
        /// </summary>
        public void ClearCurrentOrganisation()
        {
            SetCurrentOrganisation(null);
        }

        /// <summary>
        /// Reads and deserialises on every call; returns null when nothing, or a cleared value, is
        /// stored for this user.
        /// </summary>
        public Organisation GetCurrentOrganisation()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedOrganisation = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.CurrentOrganisation);
            return DeserializeOrganisation(serializedOrganisation);
        }

        public OrganisationInfo GetCurrentOrganisationInfo()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedOrganisationInfo = _stringClient.Load(StorageKeys.CurrentOrganisationInfo);
            return DeserializeOrganisationInfo(serializedOrganisationInfo);
        }
    
        /// <summary>
        /// Fetched once and kept for the life of this instance unless forceRefresh is true; an
        /// empty filtered list is still cached because only null triggers a refetch.
        /// </summary>
        public List<Organisation> LoadAllWithAssets(bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            if (forceRefresh || OrganisationsRequireRefresh())
                _organisations = _organisationService.OrganisationsGet(_userProvider.GetAccessToken(), _userProvider.GetApiUrl()).Where(x => x.NoAssets > 0).ToList();

            return _organisations;
        }

        /// <summary>
        /// Uses the stored details when present, ignoring organisationId, so a different id returns
        /// the old details unless forceRefresh is set.
        /// </summary>
        public OrganisationInfo LoadCurrentOrganisationInfo(int organisationId, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            var serializedOrganisationInfo = _stringClient.Load(StorageKeys.CurrentOrganisationInfo);

            // When nothing is stored or a refresh is forced, the details are fetched from the
            // service and written back to storage and to the field.
            if (string.IsNullOrEmpty(serializedOrganisationInfo) | forceRefresh)
            {
                _organisationInfo = _organisationService.OrganisationInfoGet(organisationId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                SetCurrentOrganisationInfo(_organisationInfo);
            }
            else
            {
                _organisationInfo = DeserializeOrganisationInfo(serializedOrganisationInfo);
            }
            return _organisationInfo;
        }

        /// <summary>
        /// Inherits GetCurrentOrganisation's authentication check, so it throws rather than
        /// returning false for a signed-out user.
        /// </summary>
        public bool HasOrganisationBeenSelected()
        {
            return GetCurrentOrganisation() != null;
        }

        /// <summary>
        /// Functionality ids are held as shorts, so the enum value is cast to short before the
        /// lookup.
        /// </summary>
        public bool HasProjectFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has project functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.Projects);
        }

        public bool HasDriverIdFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has DriverId functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.DriverId);
        }

        public bool HasTripTypeFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has TripType functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.TripTypes);
        }

        public bool HasDepartmentFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has Department functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.Departments);
        }

		public bool HasTaggedAssetsFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has tagged assets functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.Tags);
        }

        public bool HasMapOverlayFunctionality()
        {
            if (_organisationInfo?.FunctionalityIds == null)
                return false;

            // Check if current organisation has map overlays functionality
            return _organisationInfo.FunctionalityIds.Contains((short)Functionalities.MapOverlays);
        }

        /// <summary>
        /// A null string means nothing is stored and gives a null organisation without calling the
        /// JSON parser.
        /// </summary>
        private Organisation DeserializeOrganisation(string serializedOrganisation)
        {
            if (serializedOrganisation != null)
            {
                return JsonConvert.DeserializeObject<Organisation>(serializedOrganisation);
            }
            return null;
        }

        private string SerializeOrganisation(Organisation organisation)
        {
            if (organisation != null)
            {
                var serializeOrganisation = JsonConvert.SerializeObject(organisation);
                return serializeOrganisation;
            }

            return null;
        }

        private OrganisationInfo DeserializeOrganisationInfo(string serializedOrganisationInfo)
        {
            if (serializedOrganisationInfo != null)
            {
                return JsonConvert.DeserializeObject<OrganisationInfo>(serializedOrganisationInfo);
            }
            return null;
        }

        private string SerializeOrganisationInfo(OrganisationInfo organisationInfo)
        {
            if (organisationInfo != null)
            {
                var serializeOrganisationInfo = JsonConvert.SerializeObject(organisationInfo);
                return serializeOrganisationInfo;
            }
            return null;
        }

        private bool OrganisationsRequireRefresh()
        {
            return _organisations == null;
        }
    }
}
