/*
 * Keeps the asset filter for each user. The current filter is stored as JSON under the
 * authenticated user's id, while the desired filter lives only in memory until SetAssetFilter is
 * asked to persist it. Reading and writing both require an authenticated user.
 * CanAccessFilterOptions combines user permissions with organisation features to decide whether
 * filtering is offered.
 */
using System; 
using Newtonsoft.Json;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class AssetFilterProvider : BaseProvider, IAssetFilterProvider
    {
        private readonly IStringClient _stringClient;
        private readonly IUserProvider _userProvider; 
        private readonly IOrganisationProvider _organisationProvider; 
        private AssetFilter _desiredAssetFilter;

        public AssetFilterProvider(IStringClient stringClient, IUserProvider userProvider, IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _stringClient = stringClient;
            _userProvider = userProvider; 
            _organisationProvider = organisationProvider;
        }

        public AssetFilter GetCurrentAssetFilter()
        {
            if(!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            } 
            // The storage key includes the user id, so switching users reads a different filter.
            var serializedAssetFilter = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id, StorageKeys.LastAssetFilter); 

            var assetFilter = new AssetFilter();
            // Any deserialisation exception leaves the freshly created AssetFilter as the result.
            try
            {
                assetFilter = DeserializeAssetFilter(serializedAssetFilter); 
            }
            catch(Exception)
            {
                // There is nothing else we can do
            }
            return assetFilter;
        }

        public AssetFilter GetDesiredAssetFilter()
        {
            return _desiredAssetFilter;
        }

        public void SetAssetFilter(AssetFilter assetFilter, bool setDesiredAsCurrent = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Null is replaced by an empty filter, so GetDesiredAssetFilter never returns null
            // after a call here, though it does before the first call.
            if (assetFilter == null)
            {
                assetFilter = new AssetFilter();
            }

            _desiredAssetFilter = assetFilter;
            if (setDesiredAsCurrent)
            {
                _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.LastAssetFilter,
                    JsonConvert.SerializeObject(assetFilter));
            }
        }

        public bool CanAccessFilterOptions()
        {
            // && binds tighter than ||: true for project access with project functionality, or for
            // department access with department functionality.
            return _userProvider.CanAccessProjects() && _organisationProvider.HasProjectFunctionality()
                || _userProvider.CanAccessDepartments() && _organisationProvider.HasDepartmentFunctionality();
        }

        #region Methods

        /// <summary>
        ///  Deserializes a serialized AssetFilter.
        /// </summary>
        /// <param name="serializedAssetFilter"></param>
        private static AssetFilter DeserializeAssetFilter(string serializedAssetFilter)
        {
            return JsonConvert.DeserializeObject<AssetFilter>(serializedAssetFilter); 
        }

        #endregion
    }
}
