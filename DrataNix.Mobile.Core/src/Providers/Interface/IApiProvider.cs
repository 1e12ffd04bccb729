/*
 * Contract for finding, caching and choosing API endpoints. It lists candidates, optionally per
 * partner or with a forced refresh, checks freshness and invalidates the list. It also exposes the
 * current and QA endpoints and the authentication response for each endpoint.
 */
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IApiProvider
    {
        IList<DrataNix.Api.Model.ApiDetail> GetPossibleApiEndpoints(int? partnerId = null, bool forceRefresh = false);
        IList<DrataNix.Api.Model.ApiDetail> EnsureValidForXMinutes(int minutes, int? partnerId = null);
        bool ListIsFresh();
        void InvalidateEndpointList();
        ApiDetailList GetLastApiEndpoints();
        bool LastUpdateFailed { get; }
        DrataNix.Api.Model.ApiDetail CurrentApi { get; set; }
        DrataNix.Api.Model.ApiDetail QaApi { get; }
        string CurrentApiUrl { get; }
        Dictionary<DrataNix.Api.Model.ApiDetail, AuthenticateResponse> UserApisAndTokens { get; set; }
    }

}
