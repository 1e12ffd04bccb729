/*
 * Contract for saving and loading a user's versioned checklist templates as one unit.
 */
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IChecklistClient {
        void Save(int userId, ChecklistTemplatesVersioned value);
        ChecklistTemplatesVersioned Load(int userId);
    }
}
