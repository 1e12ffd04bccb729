/*
 * Contract for loading an organisation's asset expense types and returning the loaded list.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IAssetExpenseTypeProvider
    {
        List<AssetExpenseType> LoadForOrganisation();

        List<AssetExpenseType> GetAssetExpenseTypes();    
    }
}
