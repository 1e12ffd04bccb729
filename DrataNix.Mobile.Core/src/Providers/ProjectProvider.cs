/*
 * Supplies the projects of the currently selected organisation, fetched from the project service
 * and cached in memory. The cache is reused only while the organisation id and access token match
 * the ones used for the fetch.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class ProjectProvider : BaseProvider, IProjectProvider
    {
        private readonly IProjectService _projectService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;

        /// <summary>
        /// Filled only by LoadForOrganisation; GetProjects returns it as is, so it is null before
        /// the first load.
        /// </summary>
        private List<Project> _projects;
        /// <summary>
        /// Kept as object and compared with object.Equals, so the stored and current values are
        /// matched with Equals rather than by reference.
        /// </summary>
        private object _projectsOrganisationId;
        private object _projectsAccessToken;

        public ProjectProvider(
            IProjectService projectService,
            IUserProvider userProvider,
            IOrganisationProvider organisationProvider,
            ILogger logger)
            : base(logger)
        {
            _projectService = projectService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Throws unless a user is signed in and an organisation is selected.
        /// </summary>
        public List<Project> LoadForOrganisation()
        {
            if (!_userProvider.IsAuthenticated())
                throw new UserNotAuthenticatedException();

            if (!_organisationProvider.HasOrganisationBeenSelected())
                throw new Exception("No organisation has been selected");

            var organisationId = _organisationProvider.GetCurrentOrganisation().Id;
            var accessToken = _userProvider.GetAccessToken();

            // Refetches when nothing is cached, the list is empty, or the organisation or token
            // has changed, for example after switching organisations or after a new token is
            // issued.
            if (_projects == null || _projects.Count == 0
                || !Equals(_projectsOrganisationId, organisationId)
                || !Equals(_projectsAccessToken, accessToken))
            {
                _projects = _projectService.ProjectsGet(organisationId,
                    accessToken,
                    _userProvider.GetApiUrl());
                _projectsOrganisationId = organisationId;
                _projectsAccessToken = accessToken;
            }
            
            return _projects;
        }

        /// <summary>
        /// Makes no service call and no checks; returns whatever the last LoadForOrganisation left,
        /// possibly null.
        /// </summary>
        public List<Project> GetProjects()
        {
            return _projects;
        }
    }
}
