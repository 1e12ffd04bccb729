/*
 * Loads the current organisation's drivers from the driver service and holds them in memory with
 * the id of the organisation they belong to. LoadForOrganisation checks sign-in and organisation
 * selection and then fetches only when the cache is null, empty or from another organisation.
 * GetDrivers returns the cache as it stands, which is null before any load.
 */
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class DriverProvider : BaseProvider, IDriverProvider
    {
        private readonly IDriverService _driverService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        private List<Driver> _drivers;
        /// <summary>
        /// Boxed organisation id compared with object.Equals, so equal ids match by value even
        /// though each is a separate boxed object.
        /// </summary>
        private object _driversOrganisationId;

        public DriverProvider(IDriverService driverService, IUserProvider userProvider,
            IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _driverService = driverService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        public List<Driver> LoadForOrganisation()
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new System.Exception("No organisation has been selected");
            }

            var organisation = (Organisation) _organisationProvider.GetCurrentOrganisation();
            // A fetched empty list is treated like no list, so an organisation without drivers is
            // requested from the server on every call.
            if (_drivers == null || _drivers.Count == 0 || !object.Equals(_driversOrganisationId, organisation.Id))
            {
                _drivers = _driverService.DriversGet(organisation.Id, _userProvider.GetAccessToken(),
                    _userProvider.GetApiUrl());
                _driversOrganisationId = organisation.Id;
            }

            return _drivers;
        }

        public List<Driver> GetDrivers()
        {
            return _drivers;
        }
    }
}
