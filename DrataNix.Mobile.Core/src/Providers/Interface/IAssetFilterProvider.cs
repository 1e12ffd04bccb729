/*
 * Contract exposing current and desired asset filters, a setter that can apply both, and an access
 * check.
 */
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IAssetFilterProvider
    {
        AssetFilter GetCurrentAssetFilter();
        AssetFilter GetDesiredAssetFilter();
        void SetAssetFilter(AssetFilter assetFilter, bool setDesiredAsCurrent = false);
        bool CanAccessFilterOptions();
    }

}
