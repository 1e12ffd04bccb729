/*
 * Declares loading an organisation's tagged assets in their detailed form, given the token and API
 * URL.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v2;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface ITaggedAssetService
    {
        List<TaggedAssetDetailed> LoadDetailedTaggedAssets(int organisationId, string token, string apiUrl);
    }
}
