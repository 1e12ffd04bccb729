/*
 * Declares the checklist contract used by the mobile core. It loads checklist templates and
 * submissions, with an optional forceRefresh flag on most loads. It keeps single selections
 * through paired Set and Get members: the active checklist and its index, the last asset and
 * project, and the target submission and its asset. It stores answers, progress and submission
 * requests, looked up by checklist id. Save, delete, upload and clear members report their outcome
 * as a bool.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IChecklistProvider
    {
        /// <summary>
        /// Takes a version number where IChecklistService.LoadChecklists takes an organisation id,
        /// yet both return the same ChecklistTemplatesVersioned type.
        /// </summary>
        ChecklistTemplatesVersioned LoadChecklists(int version, bool forceRefresh = false);
        void SetActiveChecklist(ChecklistTemplateWithQuestions checklist);
        ChecklistTemplateWithQuestions GetActiveChecklist();
        void SetActiveChecklistIndex(int index);
        int GetActiveChecklistIndex();
        void SaveLastAsset(Asset asset);
        Asset GetLastAsset();
        void SaveLastProject(Project project);
        Project GetLastProject();
        bool SaveAnswer(ChecklistAnswer checklistAnswer);
        ChecklistProgress LoadProgress(int checklistId);
        bool SaveProgress(ChecklistProgress checklistProgress);
        bool DeleteProgress(int checklistId);
        ChecklistSubmissionRequest LoadSubmissionRequest(int checklistId);
        List<ChecklistSubmissionRequest> LoadSubmissionRequests();
        bool SaveSubmissionRequest(ChecklistSubmissionRequest checklistSubmissionRequest);
        bool UploadPendingChecklists();
        bool ClearPendingChecklists();
        void DeleteCurrentChecklistProgress(int checklistId);
        bool AreAllQuestionTypesSupported(ChecklistTemplateWithQuestions selectedChecklist);
        List<ChecklistSubmission> LoadChecklistSubmissionsForAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false);
        List<ChecklistSubmission> LoadChecklistSubmissionsForTemplate(int checklistTemplateId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false);
        /// <summary>
        /// All four identifying arguments are nullable here, whereas
        /// IChecklistService.LoadChecklistSubmission takes plain ints for the same four values.
        /// </summary>
        ChecklistSubmission LoadChecklistSubmissionForAsset(int? checklistSubmissionId, int? organisationId, int? checklistTemplateId, int? assetId, bool forceRefresh = false);
        ChecklistTemplatesVersioned LoadChecklistTemplatesForUser(int organisationId, int[] templateIds, bool forceRefresh = false);
        void SetTargetChecklistSubmission(ChecklistSubmission checklistSubmission);
        ChecklistSubmission GetTargetChecklistSubmission();
        void SetTargetSubmissionAsset(Asset asset);
        Asset GetTargetSubmissionAsset();
        /// <summary>
        /// Has no Set counterpart in this interface, unlike the target submission and target asset
        /// above it.
        /// </summary>
        ChecklistTemplateWithQuestions GetTargetChecklistSubmissionTemplate();
        void SetDocumentsListHintsVisibility(bool showViews);
        bool GetDocumentsListHintsVisibility();
        ChecklistFilter GetChecklistSubmissionFilter();
        void SetChecklistSubmissionSort(ChecklistSort fSortType);
        ChecklistSort GetChecklistSubmissionSort();
    }
}
