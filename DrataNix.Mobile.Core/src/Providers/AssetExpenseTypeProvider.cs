/*
 * Loads and caches the expense types of the currently selected organisation. It refetches when the
 * cache is empty or when the selected organisation differs from the one the cache was loaded for.
 * Loading requires an authenticated user and a selected organisation.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class AssetExpenseTypeProvider : IAssetExpenseTypeProvider
    {
        private readonly IAssetExpenseTypeService _assetExpenseTypeService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        private List<AssetExpenseType> _assetExpenseTypes;
        /// <summary>
        /// Stored as object and compared with the static Equals, which compares boxed values by
        /// value, so the same id read twice still matches.
        /// </summary>
        private object _assetExpenseTypesOrganisationId;

        public AssetExpenseTypeProvider(IAssetExpenseTypeService assetExpenseTypeService, IUserProvider userProvider, IOrganisationProvider organisationProvider)
        {
            _assetExpenseTypeService = assetExpenseTypeService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        public List<AssetExpenseType> LoadForOrganisation()
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Requires GetCurrentOrganisation to return an Api.Model.Organisation; the cast throws
            // for anything else.
            var organisationId = ((Api.Model.Organisation)_organisationProvider.GetCurrentOrganisation()).Id;
            if (_assetExpenseTypes == null || _assetExpenseTypes.Count == 0 || !Equals(_assetExpenseTypesOrganisationId, organisationId))
            {
                _assetExpenseTypes = _assetExpenseTypeService.ExpenseTypesGet(organisationId,
                        _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                _assetExpenseTypesOrganisationId = organisationId;
            }

            return _assetExpenseTypes;
        }

        /// <summary>
        /// Returns the cache as it is, without loading; it is null before the first
        /// LoadForOrganisation.
        /// </summary>
        public List<AssetExpenseType> GetAssetExpenseTypes()
        {
            return _assetExpenseTypes;
        }
    }
}
