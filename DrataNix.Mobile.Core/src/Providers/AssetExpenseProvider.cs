/*
 * Returns an asset's expenses for a date range through IAssetExpenseService, caching the last
 * result and passing the user's access token and API URL on each service call. LoadForAsset
 * refetches only when forced or when the asset id or either date differs from the cached query.
 * Capture, update and delete go straight to the service and leave that cache untouched. The class
 * also holds one selected expense and one asset that callers set, read and clear.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using AssetService = DrataNix.Mobile.Core.Service.Interface.IAssetService;

namespace DrataNix.Mobile.Core.Providers
{
    public class AssetExpenseProvider : BaseProvider, IAssetExpenseProvider
    {
        private readonly IAssetExpenseService _assetExpenseService;
        private readonly IAssetService _assetService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        private List<AssetExpense> _assetExpenses;
        private AssetExpense _assetExpense;
        private Model.Asset _asset;
        private DateTime _expensesStartDateUtc;
        private DateTime _expensesEndDateUtc;

        public AssetExpenseProvider(IAssetExpenseService assetExpenseService, AssetService assetService, IUserProvider userProvider,
            IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _assetExpenseService = assetExpenseService;
            _assetService = assetService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Requires an authenticated user and a selected organisation and throws otherwise. The
        /// cached asset id is read from the first expense, so an empty result is never reused: each
        /// call for an asset with no expenses goes back to the service.
        /// </summary>
        public List<AssetExpense> LoadForAsset(int assetId, int userId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            if (forceRefresh || _assetExpenses == null || _assetExpenses.Count == 0 || _assetExpenses[0].AssetId != assetId
                || _expensesStartDateUtc != startDateUtc || _expensesEndDateUtc != endDateUtc)
            {
                _assetExpenses = _assetExpenseService.ExpensesGet(assetId, startDateUtc, endDateUtc,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                // The range is recorded only after the fetch returns, so a service call that
                // throws leaves the previous range and list in place.
                _expensesStartDateUtc = startDateUtc;
                _expensesEndDateUtc = endDateUtc;
            }

            return _assetExpenses;
        }

        /// <summary>
        /// Unlike LoadForAsset, these three calls skip the authentication and organisation checks
        /// and don't touch the cached list; pass forceRefresh to LoadForAsset to see their effect.
        /// </summary>
        public bool CaptureExpense(AssetExpense assetExpense)
        {
            var result = _assetExpenseService.ExpenseCapture(assetExpense,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            return result;
        }

        public bool UpdateExpense(AssetExpense assetExpense)
        {
            var result = _assetExpenseService.ExpenseUpdate(assetExpense,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            return result;
        }

        public bool DeleteExpense(AssetExpense assetExpense)
        {
            var result = _assetExpenseService.ExpenseDelete(assetExpense,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            return result;
        }

        /// <summary>
        /// Selection state only: the provider neither validates it nor uses it itself.
        /// </summary>
        public void SetAssetExpense(AssetExpense assetExpense)
        {
            _assetExpense = assetExpense;
        }

        public AssetExpense GetAssetExpense()
        {
            return _assetExpense;
        }

        public void ClearAssetExpense()
        {
            _assetExpense = null;
        }

        public void SetAssetExpenseAsset(Model.Asset asset)
        {
            _asset = asset;
        }

        public Model.Asset GetAssetExpenseAsset()
        {
            return _asset;
        }

        public void ClearAssetExpenseAsset()
        {
            _asset = null;
        }
    }
}
