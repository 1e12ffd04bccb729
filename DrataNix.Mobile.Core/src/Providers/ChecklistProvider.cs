/*
 * Coordinates the signed-in user's checklist data between a remote checklist service and several
 * local storage clients. Templates, answers, progress and submission requests are read and written
 * through those clients, keyed by the user id, and submission requests are also keyed by
 * organisation. The service supplies templates and submitted records and receives finished
 * submissions. Most loads first require an authenticated user and a selected organisation and
 * throw otherwise, while save methods turn any exception into false. The instance caches fetched
 * templates, the submission list and the target submission in fields, reusing them until the
 * request changes or a refresh is forced, and it also holds UI state such as the active checklist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using Newtonsoft.Json;
using System.Globalization;
using Xamarin.Essentials;
using DrataNix.Api.Model.v3;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;

namespace DrataNix.Mobile.Core.Providers
{
    /// <summary>
    /// Caches and selections live in instance fields, so every caller sharing one instance sees the
    /// same cached lists and active items.
    /// </summary>
    public class ChecklistProvider : BaseProvider, IChecklistProvider
    {
        private readonly IChecklistService _checklistService;
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly IChecklistClient _checklistClient;
        private readonly IChecklistAnswerClient _checklistAnswerClient;
        private readonly IChecklistProgressClient _checklistProgressClient;
        private readonly IChecklistSubmissionRequestClient _checklistSubmissionRequestClient;
        private readonly IStringClient _stringClient;

        /// <summary>
        /// Templates last returned by LoadChecklists, either read from storage or fetched;
        /// ChecklistsRequireRefresh inspects this field to decide whether to fetch.
        /// </summary>
        private ChecklistTemplatesVersioned _checklists;
        private ChecklistTemplateWithQuestions _activeChecklist;
        private int _activeChecklistIndex;
        /// <summary>
        /// Separate cache filled by LoadChecklistTemplatesForUser for a given set of template ids;
        /// QuestionTemplateListRequireRefresh and GetTargetChecklistSubmissionTemplate read it, and
        /// it is independent of _checklists.
        /// </summary>
        private ChecklistTemplatesVersioned _checklistTemplates;
        private Asset _targetSubmissionAsset;
        /// <summary>
        /// Submission last loaded by LoadChecklistSubmissionForAsset or set directly;
        /// TargetSubmissionRequireRefresh compares its template and submission ids to decide
        /// whether to reload.
        /// </summary>
        private ChecklistSubmission _targetChecklistSubmission;
        /// <summary>
        /// Shared by the asset and template submission loaders; because it starts empty, the first
        /// load of either kind always calls the service.
        /// </summary>
        private List<ChecklistSubmission> _checklistSubmissions = new List<ChecklistSubmission>();
        private bool _checklistDocumentHintsVisibility;
        /// <summary>
        /// Records which loader filled _checklistSubmissions last; SubmissionsListRequiresRefresh
        /// updates it on every call and GetChecklistSubmissionFilter exposes it.
        /// </summary>
        private ChecklistFilter _lastFilterType = ChecklistFilter.Template;
        private ChecklistSort _lastSortType;
        /// <summary>
        /// Date range of the last submissions fetch; both start at default DateTime, so the first
        /// call with any other range refreshes.
        /// </summary>
        private DateTime _lastSubmissionsStartDateUtc;
        private DateTime _lastSubmissionsEndDateUtc;


        public ChecklistProvider(IChecklistService checklistService,
            IUserProvider userProvider, IOrganisationProvider organisationProvider,
            IChecklistClient checklistClient, IChecklistAnswerClient checklistAnswerClient,
            IChecklistProgressClient checklistProgressClient,
            IChecklistSubmissionRequestClient checklistSubmissionRequestClient,
            IStringClient stringClient, ILogger logger) : base(logger)
        {
            _checklistService = checklistService;
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
            _checklistClient = checklistClient;
            _checklistAnswerClient = checklistAnswerClient;
            _checklistProgressClient = checklistProgressClient;
            _checklistSubmissionRequestClient = checklistSubmissionRequestClient;
            _stringClient = stringClient;
        }

        #region Checklists

        /// <summary>
        /// Returns the stored templates unless forceRefresh is set or ChecklistsRequireRefresh
        /// reports them stale for the given version; otherwise fetches all templates for the
        /// current organisation (null template ids) and stores the result.
        /// </summary>
        public ChecklistTemplatesVersioned LoadChecklists(int version, bool forceRefresh = false)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Load saved
            _checklists = _checklistClient.Load(_userProvider.GetAuthenticatedUser().Id);

            // forceRefresh is tested first, so the version check is skipped when a refresh is
            // forced.
            if (!forceRefresh && !ChecklistsRequireRefresh(version))
            {
                return _checklists;
            }

            // Get new checklists
            _checklists = _checklistService.LoadChecklists(_organisationProvider.GetCurrentOrganisation().Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl(), null);

            // A null result from the service is returned and left in the field but is not saved,
            // so the stored copy is still there for the next call.
            if (_checklists != null)
            {
                // Save checklists
                SaveChecklists(_checklists);
            }

            return _checklists;
        }

        /// <summary>
        /// An authentication failure and any storage exception both become false; unlike the load
        /// methods, no organisation check is made.
        /// </summary>
        public bool SaveChecklists(ChecklistTemplatesVersioned checklists)
        {
            try
            {
                // Check user is authenticated
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                // Save checklists
                _checklistClient.Save(_userProvider.GetAuthenticatedUser().Id, checklists);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SetActiveChecklist(ChecklistTemplateWithQuestions checklist)
        {
            _activeChecklist = checklist;
        }

        public ChecklistTemplateWithQuestions GetActiveChecklist()
        {
            return _activeChecklist;
        }

        public void SetActiveChecklistIndex(int index)
        {
            _activeChecklistIndex = index;
        }

        public int GetActiveChecklistIndex()
        {
            return _activeChecklistIndex;
        }

        /// <summary>
        /// Stores the asset as JSON under a fixed key in string storage, independent of user and
        /// organisation. Json.NET writes a null asset as the text null, which reads back as null.
        /// </summary>
        public void SaveLastAsset(Asset asset)
        {
            var serializedValue = JsonConvert.SerializeObject(asset);
            _stringClient.Save(StorageKeys.LastChecklistAsset, serializedValue);
        }

        /// <summary>
        /// Returns null when nothing has been stored under the key.
        /// </summary>
        public Asset GetLastAsset()
        {
            var serializedString = _stringClient.Load(StorageKeys.LastChecklistAsset);

            if (serializedString != null)
            {
                return JsonConvert.DeserializeObject<Asset>(serializedString);
            }

            return null;
        }

        /// <summary>
        /// Uses the same JSON round trip as the last asset, under its own key.
        /// </summary>
        public void SaveLastProject(Project project)
        {
            var serializedValue = JsonConvert.SerializeObject(project);
            _stringClient.Save(StorageKeys.LastChecklistProject, serializedValue);
        }

        public Project GetLastProject()
        {
            var serializedString = _stringClient.Load(StorageKeys.LastChecklistProject);

            if (serializedString != null)
            {
                return JsonConvert.DeserializeObject<Project>(serializedString);
            }

            return null;
        }

        #endregion
        #region Answers

        /// <summary>
        /// Answers are looked up by user id, checklist id and question id; the organisation is
        /// checked but is not part of the key.
        /// </summary>
        public ChecklistAnswer LoadAnswer(int checklistId, int questionId)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistAnswerClient.Load(_userProvider.GetAuthenticatedUser().Id, checklistId, questionId);
        }

        public List<ChecklistAnswer> LoadAnswers(int checklistId)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistAnswerClient.LoadAll(_userProvider.GetAuthenticatedUser().Id, checklistId);
        }

        /// <summary>
        /// Storage is keyed by user only; any exception, including a failed authentication check,
        /// is reported as false.
        /// </summary>
        public bool SaveAnswer(ChecklistAnswer checklistAnswer)
        {
            try
            {
                // Check user is authenticated
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                _checklistAnswerClient.Save(_userProvider.GetAuthenticatedUser().Id, checklistAnswer);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
        #region Progress

        /// <summary>
        /// Progress is stored per user and checklist; the organisation check guards the call but
        /// does not scope the data.
        /// </summary>
        public ChecklistProgress LoadProgress(int checklistId)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistProgressClient.Load(_userProvider.GetAuthenticatedUser().Id, checklistId);
        }

        public List<ChecklistProgress> LoadProgressCompleted()
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistProgressClient.LoadCompleted(_userProvider.GetAuthenticatedUser().Id);
        }

        public List<ChecklistProgress> LoadProgressIncomplete()
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistProgressClient.LoadIncomplete(_userProvider.GetAuthenticatedUser().Id);
        }

        public bool SaveProgress(ChecklistProgress checklistProgress)
        {
            try
            {
                // Check user is authenticated
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                _checklistProgressClient.Save(_userProvider.GetAuthenticatedUser().Id, checklistProgress);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the progress record; answers and submission requests are left in place,
        /// unlike DeleteCurrentChecklistProgress.
        /// </summary>
        public bool DeleteProgress(int checklistId)
        {
            try
            {
                // Check user is authenticated
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }

                _checklistProgressClient.Delete(_userProvider.GetAuthenticatedUser().Id, checklistId);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
        #region Submission Requests

        /// <summary>
        /// Unlike answers and progress, submission requests are keyed by user and organisation, so
        /// only the current organisation's requests are returned.
        /// </summary>
        public ChecklistSubmissionRequest LoadSubmissionRequest(int checklistId)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistSubmissionRequestClient.LoadLatest(_userProvider.GetAuthenticatedUser().Id, _organisationProvider.GetCurrentOrganisation().Id, checklistId);
        }

        public List<ChecklistSubmissionRequest> LoadSubmissionRequests()
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            return _checklistSubmissionRequestClient.LoadAll(_userProvider.GetAuthenticatedUser().Id, _organisationProvider.GetCurrentOrganisation().Id);
        }

        /// <summary>
        /// Only authentication is checked here, and any failure becomes false.
        /// </summary>
        public bool SaveSubmissionRequest(ChecklistSubmissionRequest checklistSubmissionRequest)
        {
            try
            {
                // Check user is authenticated
                if (!_userProvider.IsAuthenticated())
                {
                    throw new UserNotAuthenticatedException();
                }


                _checklistSubmissionRequestClient.Save(_userProvider.GetAuthenticatedUser().Id, checklistSubmissionRequest);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
        #region Upload

        /// <summary>
        /// Uploads each finished submission request and clears its local answers and request once
        /// the service accepts it. Returns false without uploading when there is no internet
        /// access, and stops at the first conversion or upload failure. Requests already uploaded
        /// in this call stay deleted, while the failing request and any after it stay stored for a
        /// later attempt.
        /// </summary>
        public bool UploadPendingChecklists()
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Connectivity comes from Xamarin.Essentials, and only full Internet access counts, so
            // constrained or local-only access also returns false.
            bool isConnected = Connectivity.NetworkAccess == NetworkAccess.Internet;

            if (!isConnected)
            {
                return false;
            }

            var userId = _userProvider.GetAuthenticatedUser().Id;
            var organisationId = _organisationProvider.GetCurrentOrganisation().Id;

            // A request whose FinishedDateTimeUtc still holds default(DateTime) has not been
            // finished, and the filter below skips it.
            var defaultDateTime = new DateTime();

            // if checklist has a finish date then its ready to upload, so upload it.
            var submissionRequests = _checklistSubmissionRequestClient
                .LoadAll(userId, organisationId)
                .Where(c => c.FinishedDateTimeUtc != defaultDateTime);

            foreach(var request in submissionRequests)
            {
                // Templates are reread from storage for each request. First throws if no stored
                // template matches, and that exception is not caught in this method.
                var template = _checklistClient
                    .Load(userId)
                    .ChecklistTemplates
                    .First(c => c.ChecklistTemplateId == request.ChecklistTemplateId);

                // Serialising and deserialising copies the local request into the API request type
                // by matching JSON property names.
                var newSubmissionRequest = JsonConvert.DeserializeObject<DrataNix.Api.Model.ChecklistSubmissionRequest>(
                    JsonConvert.SerializeObject(request));

                // Answers are stored per template id, so the template id serves as the checklist
                // id here.
                var answers = _checklistAnswerClient.LoadAll(userId, newSubmissionRequest.ChecklistTemplateId);

                try
                {
                    // Conversion throws on unparsable values, on an answer whose question is not
                    // in the template, or on a failed photo upload; any of these stops the whole
                    // upload with false.
                    newSubmissionRequest.Answers = ConvertChecklistAnswers(template, answers);
                } catch(Exception)
                {
                    return false;
                }

                if (!_checklistService.UploadChecklistSubmissionRequest(newSubmissionRequest, _userProvider.GetAccessToken(), _userProvider.GetApiUrl()))
                    return false;

                // Deletion happens only after a successful upload, so a failed upload keeps the
                // answers and request for a retry; progress is not touched.
                _checklistAnswerClient.DeleteAll(userId, request.ChecklistTemplateId);
                _checklistSubmissionRequestClient.Delete(userId, organisationId, request.ChecklistTemplateId);
            }

            return true;
        }

        /// <summary>
        /// Discards finished submission requests and their answers without uploading them, and
        /// leaves unfinished requests alone. A storage exception returns false, possibly after some
        /// requests were already removed, while the authentication and organisation checks still
        /// throw.
        /// </summary>
        public bool ClearPendingChecklists()
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            int userId = _userProvider.GetAuthenticatedUser().Id;
            int organisationId = _organisationProvider.GetCurrentOrganisation().Id;

            var defaultDateTime = new DateTime();

            var submissionRequests = _checklistSubmissionRequestClient
                .LoadAll(userId, organisationId)
                .Where(c => c.FinishedDateTimeUtc != defaultDateTime);

            try
            {
                foreach (var request in submissionRequests)
                {
                    _checklistAnswerClient.DeleteAll(userId, request.ChecklistTemplateId);
                    _checklistSubmissionRequestClient.Delete(userId, organisationId, request.ChecklistTemplateId);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Acts only when a submission request exists for the checklist in the current
        /// organisation; with none, progress and answers are left as they are.
        /// </summary>
        public void DeleteCurrentChecklistProgress(int checklistId)
        {
            // Check user is authenticated
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // Check organisation has been selected
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            int userId = _userProvider.GetAuthenticatedUser().Id;
            int organisationId = _organisationProvider.GetCurrentOrganisation().Id;

            var request = _checklistSubmissionRequestClient.LoadLatest(userId, organisationId, checklistId);

            if (request == null) return;

            // Progress, answers and request are removed in that order; an exception part way
            // through leaves the later items stored and propagates to the caller.
            _checklistProgressClient.Delete(userId, checklistId);
            _checklistAnswerClient.DeleteAll(userId, checklistId);
            _checklistSubmissionRequestClient.Delete(userId, organisationId, checklistId);
        }

        /// <summary>
        /// Returns false as soon as a question carries a type value that is not declared in
        /// ChecklistQuestionTypes, for example a number from the server with no enum member; a
        /// checklist with no questions returns true.
        /// </summary>
        public bool AreAllQuestionTypesSupported(ChecklistTemplateWithQuestions selectedChecklist)
        {
            // Loop through questions and determine whether all question types are supported
            foreach (var question in selectedChecklist.ChecklistQuestions)
            {

                if (!Enum.IsDefined(typeof(ChecklistQuestionTypes), question.ChecklistQuestionTypeEnum))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
        #region Submissions Requests

        /// <summary>
        /// Reuses the cached list unless SubmissionsListRequiresRefresh, forceRefresh or a changed
        /// date range calls for a fetch. SubmissionsListRequiresRefresh comes first in the
        /// condition, so it always runs and records the Asset filter even when another operand
        /// would force the refresh.
        /// </summary>
        public List<ChecklistSubmission> LoadChecklistSubmissionsForAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Example: with a list for asset 5 cached for some range, asking again for asset 5
            // with the same range returns the cache, while asking for asset 6 or a different end
            // date triggers a fetch.
            if (SubmissionsListRequiresRefresh(assetId) || forceRefresh ||
                startDateUtc != _lastSubmissionsStartDateUtc || endDateUtc != _lastSubmissionsEndDateUtc)
            {
                 _checklistSubmissions = _checklistService.LoadChecklistSubmissionsByAsset(assetId, startDateUtc, endDateUtc, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                 // The range is recorded only after a fetch, so the next call compares against the
                 // range of the data actually held.
                 _lastSubmissionsStartDateUtc = startDateUtc;
                 _lastSubmissionsEndDateUtc = endDateUtc;
            }

            return _checklistSubmissions;
        }

        /// <summary>
        /// Works like the asset loader but scopes the fetch to the current organisation. Passing
        /// only checklistTemplateId makes SubmissionsListRequiresRefresh record the Template
        /// filter, so switching from an asset list forces a fetch even when the dates match.
        /// </summary>
        public List<ChecklistSubmission> LoadChecklistSubmissionsForTemplate(int checklistTemplateId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            if (SubmissionsListRequiresRefresh(checklistTemplateId: checklistTemplateId) || forceRefresh ||
                startDateUtc != _lastSubmissionsStartDateUtc || endDateUtc != _lastSubmissionsEndDateUtc)
            {
                 _checklistSubmissions = _checklistService.LoadChecklistSubmissionsByTemplate(checklistTemplateId, _organisationProvider.GetCurrentOrganisation().Id, startDateUtc, endDateUtc, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                 _lastSubmissionsStartDateUtc = startDateUtc;
                 _lastSubmissionsEndDateUtc = endDateUtc;
            }

            return _checklistSubmissions;
        }

        /// <summary>
        /// Returns the cached target submission unless a refresh is forced, the cached one has a
        /// different submission or template id, or the cached template list lacks the template.
        /// Organisation and asset ids are not compared. A fetch here does not update
        /// _checklistTemplates, so the template check stays true until
        /// LoadChecklistTemplatesForUser loads that template.
        /// </summary>
        public ChecklistSubmission LoadChecklistSubmissionForAsset(int? checklistSubmissionId, int? organisationId,
            int? checklistTemplateId, int? assetId, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Validation requires all four ids to be non-null and non-zero, so the Value reads
            // below cannot throw.
            if (!IsChecklistSubmissionRequestValid(checklistSubmissionId, checklistTemplateId, organisationId, assetId))
            {
                throw new Exception("Invalid Checklist Submission");
            }

            int[] templateIds = new[] {checklistTemplateId.Value};

            if (forceRefresh || TargetSubmissionRequireRefresh(checklistSubmissionId.Value, checklistTemplateId.Value) ||
                QuestionTemplateListRequireRefresh(templateIds))
            {
                _targetChecklistSubmission = _checklistService.LoadChecklistSubmission(checklistSubmissionId.Value, organisationId.Value, checklistTemplateId.Value, assetId.Value, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
            }

            return _targetChecklistSubmission;
        }

        /// <summary>
        /// Fetches only the listed template ids for the given organisation, which need not be the
        /// current one, and caches them separately from LoadChecklists; the result is not saved to
        /// storage.
        /// </summary>
        public ChecklistTemplatesVersioned LoadChecklistTemplatesForUser(int organisationId, int[] templateIds, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // Example: with templates 1, 2 and 3 cached, asking for 2 and 3 reuses the cache,
            // while asking for 2 and 7 fetches.
            if (forceRefresh || QuestionTemplateListRequireRefresh(templateIds))
            {
                _checklistTemplates = _checklistService.LoadChecklists(organisationId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl(), templateIds);
            }

            return _checklistTemplates;
        }

        /// <summary>
        /// Setting the target directly lets LoadChecklistSubmissionForAsset reuse it when it is
        /// called with matching submission and template ids.
        /// </summary>
        public void SetTargetChecklistSubmission(ChecklistSubmission checklistSubmission)
        {
            _targetChecklistSubmission = checklistSubmission;
        }

        public ChecklistSubmission GetTargetChecklistSubmission()
        {
            return _targetChecklistSubmission;
        }

        public void SetTargetSubmissionAsset(Asset asset)
        {
            _targetSubmissionAsset = asset;
        }

        public Asset GetTargetSubmissionAsset()
        {
            return _targetSubmissionAsset;
        }

        /// <summary>
        /// Needs both _checklistTemplates and a target submission set beforehand, otherwise it
        /// throws NullReferenceException; returns null when the cached templates lack the target's
        /// template.
        /// </summary>
        public ChecklistTemplateWithQuestions GetTargetChecklistSubmissionTemplate()
        {
            return _checklistTemplates
                .ChecklistTemplates
                .Where(t => t.ChecklistTemplateId == _targetChecklistSubmission.ChecklistTemplateId).FirstOrDefault();
        }

        public void SetDocumentsListHintsVisibility(bool showViews)
        {
            _checklistDocumentHintsVisibility = showViews;
        }

        public bool GetDocumentsListHintsVisibility()
        {
            return _checklistDocumentHintsVisibility;
        }

        /// <summary>
        /// There is no setter; the value changes only as a side effect of the submission list
        /// loaders.
        /// </summary>
        public ChecklistFilter GetChecklistSubmissionFilter()
        {
            return _lastFilterType;
        }

        public void SetChecklistSubmissionSort(ChecklistSort fSortType)
        {
            _lastSortType = fSortType;
        }

        public ChecklistSort GetChecklistSubmissionSort()
        {
            return _lastSortType;
        }

        #endregion
        #region Privates

        /// <summary>
        /// Stale when nothing is cached, the cache is empty, or the first template has no
        /// ChecklistFiles; otherwise stale only when the version differs and is not -1. Example:
        /// cached version 7 with files present returns false for 7 and for -1, and true for 8.
        /// </summary>
        private bool ChecklistsRequireRefresh(int latestVersion)
        {
            if (_checklists != null && _checklists.ChecklistTemplates.Count > 0)
            {
                // Only the first template is checked for ChecklistFiles.
                bool templateExistsWithF = _checklists.ChecklistTemplates.FirstOrDefault()?.ChecklistFiles != null;

                if (templateExistsWithF)
                {
                    return latestVersion != -1 && _checklists.VersionNumber != latestVersion;
                }
            }

            return true;
        }

        /// <summary>
        /// The JSON round trip gives one API answer per stored answer in the same order, so index i
        /// refers to the same answer in both lists. Each value is then retyped from its question's
        /// type, and question types not listed in the switch keep the round-tripped value.
        /// </summary>
        private List<DrataNix.Api.Model.ChecklistAnswer> ConvertChecklistAnswers(ChecklistTemplateWithQuestions checklistTemplateWithQuestions, List<ChecklistAnswer> answers)
        {
            var newAnswerType = JsonConvert.DeserializeObject<List<DrataNix.Api.Model.ChecklistAnswer>>(
                JsonConvert.SerializeObject(answers));

            for(var i = 0; i < answers.Count; i++)
            {
                // First throws when an answer's question id is not in the template, which stops
                // the whole conversion.
                var checklistQuestion = checklistTemplateWithQuestions.ChecklistQuestions.First(
                    q => q.ChecklistQuestionId == answers[i].ChecklistQuestionId);

                switch (checklistQuestion.ChecklistQuestionTypeEnum) {

                    case ChecklistQuestionTypes.Datetime:
                        // Blank dates become default(DateTime) rather than null, and
                        // DateTime.Parse uses the current culture.
                        newAnswerType[i].Value = String.IsNullOrWhiteSpace(answers[i].Value) ? new DateTime() : DateTime.Parse(answers[i].Value);
                        break;
                    case ChecklistQuestionTypes.YesNo:
                        newAnswerType[i].Value = String.IsNullOrWhiteSpace(answers[i].Value) ? (bool?)null : Boolean.Parse(answers[i].Value);
                        break;
                    case ChecklistQuestionTypes.Number:
                        // Numbers are parsed with en-GB rules, so "1,234.5" becomes 1234.5
                        // whatever the device culture is; a blank value gives null.
                        newAnswerType[i].Value = String.IsNullOrWhiteSpace(answers[i].Value) ? (double?)null : Double.Parse(answers[i].Value, new CultureInfo("en-GB"));
                        break;
                    case ChecklistQuestionTypes.Photo:
                        if (String.IsNullOrWhiteSpace(answers[i].Value))
                        {
                            newAnswerType[i].Value = String.Empty;
                            break;
                        }

                        // The stored value is Base64 image data. The upload task is waited on
                        // through Result, so the calling thread waits until it finishes.
                        string response = _checklistService.UploadChecklistImage(_organisationProvider.GetCurrentOrganisation().Id,
                            checklistTemplateWithQuestions.ChecklistTemplateId, StorageItemEnums.ChecklistImage,
                            Convert.FromBase64String(answers[i].Value), _userProvider.GetAccessToken(), _userProvider.GetApiUrl()).Result;

                        if (String.IsNullOrWhiteSpace(response))
                        {
                            Logger.LogEvent("CheckProv: Image upload failed");
                            throw new Exception("Image upload failed");
                        }

                        // Only the FileGuid property of the response JSON is read, and the answer
                        // sent to the API carries that identifier instead of the image bytes.
                        var jsonTemplate = new { FileGuid = "" };
                        var jsonObject = JsonConvert.DeserializeAnonymousType(response, jsonTemplate);

                        newAnswerType[i].Value = jsonObject.FileGuid;

                        break;
                    case ChecklistQuestionTypes.Signature:
                        // A signature is sent as a flag telling whether any signature data was
                        // captured, not as the data itself.
                        newAnswerType[i].Value = !String.IsNullOrWhiteSpace(answers[i].Value);
                        break;

                }

            }

            return newAnswerType;
        }

        /// <summary>
        /// Always sets _lastFilterType to the filter implied by the call: Asset when assetId is
        /// given, Template otherwise. A refresh is needed when the list is null or empty, when the
        /// first item's template or asset id differs from the requested one, or when the filter
        /// kind has changed; only the first element is compared.
        /// </summary>
        private bool SubmissionsListRequiresRefresh(int? assetId = null, int? checklistTemplateId = null)
        {
            var filter = assetId == null ? ChecklistFilter.Template : ChecklistFilter.Asset;

            bool requiresRefresh = _checklistSubmissions == null || _checklistSubmissions.Count == 0 ||
                                   (checklistTemplateId != null &&
                                    _checklistSubmissions[0].ChecklistTemplateId != checklistTemplateId) ||
                                   (assetId != null &&
                                    _checklistSubmissions[0].AssetId != assetId) || filter != _lastFilterType;
            _lastFilterType = filter;

            return requiresRefresh;
        }

        /// <summary>
        /// A refresh is needed when nothing is cached or when any requested id is missing.
        /// Intersect yields distinct ids, so a request that lists the same id twice never matches
        /// the count and always refreshes.
        /// </summary>
        private bool QuestionTemplateListRequireRefresh(int[] templateIds)
        {
            if (_checklistTemplates == null || _checklistTemplates.ChecklistTemplates == null ||
                _checklistTemplates.ChecklistTemplates.Count == 0)
            {
                return true;
            }

            List<int> returnedTemplateIds = _checklistTemplates.ChecklistTemplates.Select(t => t.ChecklistTemplateId).ToList();

            return returnedTemplateIds.Intersect(templateIds).Count() != templateIds.Count();
        }

        private bool TargetSubmissionRequireRefresh(int checklistSubmissionId, int checklistTemplateId)
        {
            return (_targetChecklistSubmission == null) ||
                   (_targetChecklistSubmission.ChecklistTemplateId != checklistTemplateId) ||
                   (_targetChecklistSubmission.ChecklistSubmissionId != checklistSubmissionId);
        }

        /// <summary>
        /// Zero is treated like null, so any missing or zero id makes the request invalid.
        /// </summary>
        private bool IsChecklistSubmissionRequestValid(int? checklistSubmissionId, int? checklistTemplateId,
            int? organisationId, int? assetId)
        {
            if(checklistSubmissionId != null
               && checklistTemplateId != null
               && organisationId != null
               && assetId != null)
            {
                return checklistSubmissionId != 0 && checklistTemplateId != 0 && organisationId != 0 && assetId != 0;
            }
            return false;
        }

        #endregion
    }
}
