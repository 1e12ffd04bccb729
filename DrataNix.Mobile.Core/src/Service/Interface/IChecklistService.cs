/*
 * Declares the checklist API calls, each taking a bearer token and API base URL. They load
 * templates for an organisation, upload a submission request and an image, and load submissions by
 * asset, by template or singly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IChecklistService
    {
        ChecklistTemplatesVersioned LoadChecklists(int organisationId, string token, string apiUrl, int[] checklistTemplateIds = null);
        bool UploadChecklistSubmissionRequest(ChecklistSubmissionRequest checklistSubmissionRequest, string token, string apiUrl);
        /// <summary>
        /// The only asynchronous member. It sends raw image bytes and yields a string, with the
        /// storage target given by a StorageItemEnums value.
        /// </summary>
        Task<string> UploadChecklistImage(int organisationId, int checklistId, StorageItemEnums storageItemEnum, byte[] imageBytes, string token, string apiUrl);
        List<ChecklistSubmission> LoadChecklistSubmissionsByAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        List<ChecklistSubmission> LoadChecklistSubmissionsByTemplate(int checklistTemplateId, int organisationId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        ChecklistSubmission LoadChecklistSubmission(int checklistSubmissionId, int organisationId, int checklistTemplateId, int assetId, string token, string apiUrl);
    }
}
