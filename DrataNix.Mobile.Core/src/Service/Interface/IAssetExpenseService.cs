/*
 * Declares listing an asset's expenses over a UTC range and capturing, updating or deleting one
 * expense. Each call takes a bearer token and API base URL, and the writes report success as a
 * bool.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IAssetExpenseService
    {
        List<AssetExpense> ExpensesGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        bool ExpenseCapture(AssetExpense assetExpense, string token, string apiUrl);
        bool ExpenseUpdate(AssetExpense assetExpense, string token, string apiUrl);
        bool ExpenseDelete(AssetExpense assetExpense, string token, string apiUrl);
    }
}
