/*
 * Loads the organisations visible to the current token from the v2 API and the details of one
 * organisation from the v3 API.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class OrganisationService : BaseService, IOrganisationService
    {
        public OrganisationService(IHttpClient client) : base(client)
        {
        }

        public List<Organisation> OrganisationsGet(string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v2/user/organisations", token, "Bearer").Result;
            // Only a missing response gives null; unlike most loaders a 403 is not checked, so its
            // body goes to the deserializer like any other.
            if (response == null)
                return null;
            return JsonConvert.DeserializeObject<List<Organisation>>(response.Message);
        }

        public OrganisationInfo OrganisationInfoGet(int organisationId, string token, string apiUrl)
        {
            // Mixes API versions: the list comes from a v2 path, the details of one organisation
            // from a v3 path.
            var response = PerformGet($"{apiUrl}v3/organisation/{organisationId}/organisationinfo", token, "Bearer").Result;
            if (response == null)
                return null;
            return JsonConvert.DeserializeObject<OrganisationInfo>(response.Message);
        }
    }
}
