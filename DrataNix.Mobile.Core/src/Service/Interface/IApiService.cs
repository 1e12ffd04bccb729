/*
 * Declares endpoint discovery by optional partner id, in blocking and task-returning forms.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IApiService
    {
        IEnumerable<ApiDetail> GetApiDetails(int? partnerId);
        Task<ApiDetail[]> GetApiDetailsAsync(int? partnerId);
    }
}
