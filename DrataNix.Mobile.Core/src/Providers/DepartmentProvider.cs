/*
 * Loads the current organisation's departments through the department service and keeps them in
 * memory with the id of the organisation they were fetched for. LoadForOrganisation first requires
 * a signed-in user and a chosen organisation. It then reuses the cached list unless that list is
 * missing, empty or belongs to another organisation. GetDepartments only returns that cache, so it
 * is null until the first load.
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
    public class DepartmentProvider : BaseProvider, IDepartmentProvider
    {
        private readonly IDepartmentService _departmentService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        private List<Department> _departments;
        /// <summary>
        /// Boxed id of the organisation the cached list belongs to. object.Equals compares the
        /// boxed values, so two equal ids match even though they are separate objects.
        /// </summary>
        private object _departmentsOrganisationId;

        public DepartmentProvider(IDepartmentService departmentService, IUserProvider userProvider,
            IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _departmentService = departmentService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        public List<Department> LoadForOrganisation()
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
            // An empty list counts as a miss, so an organisation with no departments is fetched
            // again on every call.
            if (_departments == null || _departments.Count == 0 || !object.Equals(_departmentsOrganisationId, organisation.Id))
            {
                _departments = _departmentService.DepartmentsGet(organisation.Id, _userProvider.GetAccessToken(),
                    _userProvider.GetApiUrl());
                _departmentsOrganisationId = organisation.Id;
            }

            return _departments;
        }

        public List<Department> GetDepartments()
        {
            return _departments;
        }
    }
}
