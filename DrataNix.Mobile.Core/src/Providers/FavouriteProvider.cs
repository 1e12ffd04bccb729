/*
 * Keeps the signed-in user's favourite assets in device storage through the favourite client.
 * Every method catches all exceptions, including its own not-authenticated one, and reports
 * failure as a value instead. Load gives null, LoadAll an empty list, and Save or Delete false, so
 * callers never see an exception.
 */
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class FavouriteProvider : BaseProvider, IFavouriteProvider
    {
        private readonly IFavouriteClient _favouriteClient;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        public FavouriteProvider(IFavouriteClient favouriteClient, IUserProvider userProvider,
            IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _favouriteClient = favouriteClient;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Looks a favourite up by user and asset id only; the organisation plays no part here,
        /// unlike in LoadAll and Save.
        /// </summary>
        public Favourite Load(int assetId)
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                return _favouriteClient.Load(_userProvider.GetAuthenticatedUser().Id, assetId);
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Lists the user's favourites for the current organisation's id; any failure, including no
        /// signed-in user, gives an empty list.
        /// </summary>
        public List<Favourite> LoadAll()
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                var organisation = (Organisation) _organisationProvider.GetCurrentOrganisation();

                return _favouriteClient.LoadAll(_userProvider.GetAuthenticatedUser().Id, organisation.Id);
            }
            catch
            {
                return new List<Favourite>();
            }
        }

        /// <summary>
        /// Ties the asset to the user and the current organisation. It returns true, and logs, only
        /// when the client's save returned without throwing.
        /// </summary>
        public bool Save(int assetId)
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                var organisation = (Organisation) _organisationProvider.GetCurrentOrganisation();
                var favourite = new Favourite
                {
                    AssetId = assetId,
                    UserId = _userProvider.GetAuthenticatedUser().Id,
                    OrganisationId = organisation.Id
                };
                _favouriteClient.Save(favourite);
                Logger.LogEvent("FavProv: Asset favourited");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes only the user and asset ids to the client. True means the call did not throw.
        /// </summary>
        public bool Delete(int assetId)
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                _favouriteClient.Delete(_userProvider.GetAuthenticatedUser().Id, assetId);
                Logger.LogEvent("FavProv: Asset unfavourited");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
