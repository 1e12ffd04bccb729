/*
 * Shows one single-choice spinner step of the active checklist in one of three modes, chosen by
 * intent extras: asset selection, project selection, or a select-list question. OnCreate reads the
 * mode flags, loads the active checklist and its saved progress, and inflates the layout.
 * ParseChecklistQuestion then fills the data lists and the spinner, and SetupUi wires the events
 * and preselects the last-used asset or project; this order matters because SetupUi reads what
 * ParseChecklistQuestion loaded. Picking an item records the choice and enables submit. Submit
 * stores the choice in the submission request or as an answer, advances the progress, and passes
 * control to PlatformUi.LoadNextChecklistQuestion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Common.Models;
using Xamarin.Essentials;
using Object = Java.Lang.Object;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// Locked to portrait; the layout and theme come from Android resources.
    /// </summary>
    [Android.App.Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistPickerActivity : BaseActivity
    {
        AndroidX.AppCompat.Widget.Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtQuestionType;
        private TextView _txtQuestion;
        private Spinner _spnSelector;
        private MaterialButton _btnSubmit;

        private List<Project> _projects;
        private Project _selectedProject;
        private List<Asset> _assets;
        private Asset _selectedAsset;
        private ChecklistSelectListQuestionConfiguration _optionsConfiguration;
        private ChecklistSelectListQuestionConfiguration.ChecklistSelectListOption _selectedOption;
        private ChecklistTemplateWithQuestions _checklist;
        private ChecklistQuestionSimple _checklistQuestion;
        private ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based index of the current question, so the question shown has Sequence
        /// _checklistIndex + 1. It is only set in question mode, so in asset or project mode it
        /// stays 0 and Back discards progress.
        /// </summary>
        private int _checklistIndex;
        /// <summary>
        /// Connectivity is captured once at creation and decides whether assets come from the
        /// online or the offline source.
        /// </summary>
        private bool _isOnline;
        /// <summary>
        /// When both mode flags are true, asset mode wins because every branch tests
        /// _isAssetSelection first.
        /// </summary>
        private bool _isAssetSelection;
        private bool _isProjectSelection;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            
            #region Intent

            try
            {
                // Any exception while parsing the extra, including a missing extra, is swallowed
                // and leaves the flag false.
                _isAssetSelection = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter"));
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                _isProjectSelection = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter1"));
            }
            catch
            {
                // ignored
            }

            #endregion
            
            // The active template and its stored progress must be loaded before the question is
            // parsed, because later steps read the template id, name and questions.
            _checklist = ChecklistProvider.GetActiveChecklist();
            try
            {
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException ex)
            {
                // On an authentication failure the method returns before SetContentView, so no
                // views are looked up or wired.
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () => HandleUnauthorizedException(ex));
                return;
            }
            _isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;

            SetContentView(Resource.Layout.activity_checklistPicker);

            _toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtQuestionType = FindViewById<TextView>(Resource.Id.txtQuestionType);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txtQuestion);
            _spnSelector = FindViewById<Spinner>(Resource.Id.spnSelector);
            _btnSubmit = FindViewById<MaterialButton>(Resource.Id.btnSubmit);

            // ParseChecklistQuestion must run before SetupUi, which searches _assets, _projects
            // and _checklistQuestion for preselection and the question text.
            ParseChecklistQuestion();
            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The toolbar's up arrow follows the same path as the hardware Back button.
                case Android.Resource.Id.Home: // Back button
                    OnBackPressed();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // At index 0 there is no earlier question to return to, so the stored progress for
            // this template is deleted and the user goes back to the landing page.
            if (_checklistIndex == 0)
            {
                try
                {
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException ex)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => HandleUnauthorizedException(ex));
                    return;
                }

                ReturnToChecklists();
                return;
            }

            // The stored index is moved back one before finishing, so the saved progress points at
            // the previous question; for example, index 3 becomes 2.
            UpdateChecklistProgress(_checklistIndex - 1);
            base.OnBackPressed();
            this.Finish();
        }

        #region UpdateUi

        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);

            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.LeftArrow);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtToolbarTitle.Text = _checklist.Name;
            // Tapping the toolbar title acts as Back.
            _txtToolbarTitle.Click += (sender, args) => { OnBackPressed(); };
            _spnSelector.ItemSelected += spnSelector_OnItemSelected;
            _btnSubmit.Click += btnSubmit_Click;

            if (_isAssetSelection)
            {
                _txtQuestionType.Text = "Select Asset";
                _txtQuestion.Text = "Please select the Asset from the list that this checklist applies to:";

                var lastAssetSelection = ChecklistProvider.GetLastAsset();
                // The last asset is preselected only if it is still in the loaded list, which may
                // be filtered by asset type. The null check covers a failed load that left _assets
                // unset.
                if (lastAssetSelection != null && _assets != null && _assets.Any(a => a.Id == lastAssetSelection.Id))
                {
                    _selectedAsset = lastAssetSelection;
                    // The spinner position is the index of the matching asset, because the adapter
                    // rows were built from _assets in the same order.
                    _spnSelector.SetSelection(_assets.IndexOf(_assets.FirstOrDefault(a => a.Id == _selectedAsset.Id)));
                    _btnSubmit.Enabled = true;
                }
            }
            else if (_isProjectSelection)
            {
                _txtQuestionType.Text = "Select Project";
                _txtQuestion.Text = "Please select the Project from the list that this checklist applies to:";

                var lastProjectSelection = ChecklistProvider.GetLastProject();
                // Unlike the asset branch, _projects is not null-checked here, because the project
                // branch of ParseChecklistQuestion always assigns it before returning.
                if (lastProjectSelection != null && _projects.Any(p => p.ProjectId == lastProjectSelection.ProjectId))
                {
                    _selectedProject = lastProjectSelection;
                    _spnSelector.SetSelection(_projects.IndexOf(_projects.FirstOrDefault(p => p.ProjectId == _selectedProject.ProjectId)));
                    _btnSubmit.Enabled = true;
                }
            }
            else
            {
                _txtQuestionType.Text = "Question";
                _txtQuestion.Text = _checklistQuestion?.Text;
            }
        }

        #endregion
        #region Load / Parse Checklist Data

        private void ParseChecklistQuestion()
        {
            if (_isAssetSelection)
            {
                try
                {
                    // When the template has an AssetTypeId, only assets of that type are kept; for
                    // example, AssetTypeId 3 keeps only assets whose AssetTypeId is 3. Online mode
                    // uses AssetProvider.LoadAll(false), and offline mode uses the offline cache.
                    _assets = _isOnline
                                  ? (_checklist.AssetTypeId.HasValue ? AssetProvider.LoadAll(false).Where(a => a.AssetTypeId == _checklist.AssetTypeId.Value).ToList() : AssetProvider.LoadAll(false))
                                  : (_checklist.AssetTypeId.HasValue ? AssetProvider.LoadOfflineAll().Where(a => a.AssetTypeId == _checklist.AssetTypeId.Value).ToList() : AssetProvider.LoadOfflineAll());
                }
                catch (Exception ex)
                {
                    // Any load failure shows a re-login prompt whose callback logs the error and
                    // signs out. Returning here leaves the spinner without an adapter.
                    PlatformUi.ShowInformation(this, "Please login to re-authenticate", "Error While Loading Assets", () => LogExceptionAndSignOut(ex));
                    return;
                }

                // An empty list cannot be answered. Once the dialog is dismissed, progress is
                // discarded and the user returns to the checklist list.
                if (_assets.Count == 0)
                {
                    PlatformUi.ShowInformation(this, "Please reconfigure your checklist and try again", "No Assets Exist", () =>
                    {
                        try
                        {
                            ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                        }
                        catch (UserNotAuthenticatedException ex)
                        {
                            PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => LogExceptionAndSignOut(ex));
                            return;
                        }

                        ReturnToChecklists();
                    });
                    return;
                }

                PopulateSpinner(_assets.Select(x => x.Name).ToList());
            }
            else if (_isProjectSelection)
            {
                // Projects come from the current organisation info rather than from a separate
                // load, and there is no online/offline split.
                var organisation = OrganisationProvider.GetCurrentOrganisationInfo();

                _projects = organisation.Projects;
                if (_projects.Count == 0)
                {
                    PlatformUi.ShowInformation(this, "Please reconfigure your checklist and try again", "No Projects Exist", () =>
                    {
                        try
                        {
                            ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                        }
                        catch (UserNotAuthenticatedException ex)
                        {
                            PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => HandleUnauthorizedException(ex));
                            return;
                        }

                        ReturnToChecklists();
                    });
                    return;
                }

                PopulateSpinner(_projects.Select(x => x.Name).ToList());
            }
            else
            {
                _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();
                // Sequence is 1-based while the index is 0-based, so index 2 selects the question
                // with Sequence 3.
                _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);
                if (_checklistQuestion == null)
                {
                    // When no question has the expected Sequence, the handling is left to
                    // PlatformUi and nothing is bound.
                    PlatformUi.HandleInvalidChecklistQuestion(this);
                    return;
                }

                var checklistQuestionConfiguration = _checklistQuestion.ConfigurationJson;
                // The question's configuration JSON holds the options. Their Text values become
                // spinner rows in the same order, so a spinner position indexes SelectListOptions
                // directly.
                _optionsConfiguration = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(checklistQuestionConfiguration);
                PopulateSpinner(_optionsConfiguration.SelectListOptions.Select(x => x.Text).ToList());
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Every mode uses this to bind its row labels to the spinner; the row order matches the
        /// source list that the selection handler indexes into.
        /// </summary>
        private void PopulateSpinner(IList<string> spinnerItems)
        {
            _spnSelector.SetPadding(0, 5, 5, 5);

            var spinnerArrayAdapter = new ArrayAdapter<string>(this, Resource.Layout.spinner_item, spinnerItems);
            spinnerArrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            _spnSelector.Adapter = spinnerArrayAdapter;
        }

        /// <summary>
        /// Keeps the provider's active index and the persisted progress record in step, so both
        /// reflect the same question.
        /// </summary>
        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        /// <summary>
        /// Builds an answer tied to the current template and question; the caller supplies the
        /// severity.
        /// </summary>
        private void SaveChecklistAnswer(string answer, ChecklistSeverityFlags severity)
        {
            var checklistAnswer = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };
            ChecklistProvider.SaveAnswer(checklistAnswer);
        }

        #endregion
        #region Events

        private void spnSelector_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_isAssetSelection)
            {
                // The spinner position indexes _assets because the adapter was built from that
                // list. The choice is persisted at once, so it can be preselected next time.
                _selectedAsset = _assets.ElementAt(e.Position);
                ChecklistProvider.SaveLastAsset(_selectedAsset);
            }
            else if (_isProjectSelection)
            {
                _selectedProject = _projects.ElementAt(e.Position);
                ChecklistProvider.SaveLastProject(_selectedProject);
            }
            else
            {
                // Only the choice is remembered here; the answer is saved when the user presses
                // Submit.
                _selectedOption = _optionsConfiguration.SelectListOptions.ElementAt(e.Position);
            }

            // Submit stays disabled until an item has been selected or preselected.
            _btnSubmit.Enabled = true;
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                // Asset Selection
                if (_isAssetSelection)
                {
                    // The stored submission request is loaded, modified and saved back, so only
                    // the asset id changes on it.
                    var checklistRequest = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                    checklistRequest.AssetId = _selectedAsset.Id;
                    ChecklistProvider.SaveSubmissionRequest(checklistRequest);
                }

                // Project Selection
                else if (_isProjectSelection)
                {
                    // Same load-modify-save pattern as above, but it sets the project id instead.
                    var checklistRequest = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                    checklistRequest.ProjectId = _selectedProject.ProjectId;
                    ChecklistProvider.SaveSubmissionRequest(checklistRequest);
                }
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Saving Answer", () => HandleUnauthorizedException(ex));
                return;
            }

            // The stage passed on decides what PlatformUi shows next; it defaults to Questions.
            var stage = ChecklistStages.Questions;
            bool isEscalation = false;

            // Go to next step
            if (_isAssetSelection && _checklist.RequireProjectSelection)
            {
                stage = ChecklistStages.ProjectSelection;
                _checklistProgress.NextStage = stage;
                ChecklistProvider.SaveProgress(_checklistProgress);
            }
            else
            {
                // Update Progress
                stage = ChecklistStages.Questions;
                _checklistProgress.NextStage = stage;
                ChecklistProvider.SaveProgress(_checklistProgress);

                // Save Answer
                if (_optionsConfiguration != null)
                {
                    // SkipAhead jumps over questions; for example, index 2 with SkipAhead 1 gives
                    // index 4, so the question with Sequence 5 comes next. The progress is saved
                    // before the answer.
                    UpdateChecklistProgress(_checklistIndex + 1 + _selectedOption.SkipAhead);
                    // The stored severity is computed from the option's text by the configuration,
                    // while the escalation flag below uses the option's own SeverityIfSelected.
                    SaveChecklistAnswer(_selectedOption.Text, _optionsConfiguration.GetSeverityForAnswer(_selectedOption.Text));
                    // Escalation is raised only when the chosen option's severity is Critical.
                    isEscalation = _selectedOption.SeverityIfSelected == ChecklistSeverityFlags.Critical;
                }
            }

            // If this is a Select List, go to the next question, or completion page.
            // If this (Project Selection) is the final step of the Checklist Completion process, submit the checklist.
            PlatformUi.LoadNextChecklistQuestion(this, stage, isEscalation);
        }

        #endregion
        #region Navigation

        /// <summary>
        /// Shared exit used after progress has been discarded.
        /// </summary>
        private void ReturnToChecklists()
        {
            // Opens the landing page with a serialized true parameter and fade animations, then
            // finishes this screen so Back does not return to it.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.fade_in, Resource.Animation.fade_out, addToHistoryStack: true);
            this.Finish();
        }

        #endregion
    }
}
