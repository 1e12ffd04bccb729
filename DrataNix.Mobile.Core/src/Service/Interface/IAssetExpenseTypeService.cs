/*
 * Declares fetching the expense types of one organisation with a token and API base URL.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IAssetExpenseTypeService
    {
        List<AssetExpenseType> ExpenseTypesGet(int organisationId, string token, string apiUrl);
    }
}
