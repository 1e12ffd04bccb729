/*
 * Declares listing organisations, which needs only the token and API URL, and loading the info of
 * one organisation by its ID.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IOrganisationService
    {
        List<Organisation> OrganisationsGet(string token, string apiUrl);
        OrganisationInfo OrganisationInfoGet(int organisationId, string token, string apiUrl);
    }
}
