/*
 * Declares loading the projects of an organisation, given the token and API URL.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IProjectService
    {
        List<Project> ProjectsGet(int organisationId, string token, string apiUrl);
    }
}
