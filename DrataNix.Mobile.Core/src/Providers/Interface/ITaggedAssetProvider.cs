/*
 * Declares loading all tagged assets, or one by id, in the detailed v2 form, each with an optional
 * forceRefresh flag.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v2;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface ITaggedAssetProvider
    {
        List<TaggedAssetDetailed> LoadAllTaggedAssets(bool forceRefresh = false);
        TaggedAssetDetailed LoadDetailedTaggedAsset(int taggedAssetId, bool forceRefresh = false);
    }
}
