/*
 * Shows one single-choice step of a checklist run as a spinner: choosing the asset, choosing the
 * project, or answering a select-list question. OnCreate reads two boolean flags from the intent
 * extras to pick the mode, loads the active checklist and its saved progress, and binds the views.
 * ParseChecklistQuestion then fills the spinner, and SetupUi labels the screen and restores the
 * last asset or project. A selection is stored in fields, and asset or project choices are also
 * saved through ChecklistProvider. Submit writes the choice into the stored submission request or
 * saves it as an answer, advances the progress, and hands off to PlatformUi for the next stage.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Environment = System.Environment;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistPickerActivity : BaseActivity
    {
        Toolbar _toolbar;
        TextView _txtToolbarTitle;

        TextView _txtQuestionType;
        TextView _txtQuestion;
        Spinner _spnSelector;
        MaterialButton _btnSubmit;
        RelativeLayout _documentIconLayout;

        /// <summary>
        /// Used only in project mode: the list comes from the current organisation info, and the
        /// selected project's ProjectId goes into the submission request.
        /// </summary>
        List<Api.Model.v3.Project> _projects;
        Api.Model.v3.Project _selectedProject;

        /// <summary>
        /// Asset list for asset mode, filtered to the checklist's AssetTypeId when one is set;
        /// spinner positions index straight into this list.
        /// </summary>
        List<Asset> _assets;
        Asset _selectedAsset;

        /// <summary>
        /// Options parsed from the current question's ConfigurationJson. It stays null in asset and
        /// project mode, and btnSubmit_Click relies on that to tell whether there is an answer to
        /// save.
        /// </summary>
        ChecklistSelectListQuestionConfiguration _optionsConfiguration;
        ChecklistSelectListQuestionConfiguration.ChecklistSelectListOption _selectedOption;

        ChecklistTemplateWithQuestions _checklist;
        ChecklistQuestionSimple _checklistQuestion;
        ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based position of the current question; the question shown is the one whose
        /// Sequence equals this plus one. It is set only in question mode, so in asset and project
        /// mode it stays 0.
        /// </summary>
        int _checklistIndex;

        bool _isOnline;

        /// <summary>
        /// Mode flags read from the intent. Asset mode is checked first everywhere, so if both
        /// flags are true the screen behaves as asset selection.
        /// </summary>
        bool _isAssetSelection;
        bool _isProjectSelection;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            try
            {
                // The extras hold JSON-serialised booleans. A missing or unparsable extra is
                // swallowed and leaves the flag false, which falls through to question mode.
                _isAssetSelection = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter"));
            }
            catch (Exception) { }

            try
            {
                _isProjectSelection = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter1"));
            }
            catch { }

            _checklist = ChecklistProvider.GetActiveChecklist();

            try
            {
                // Progress is keyed by template id. If the user is not authenticated, the method
                // returns before any content view is set, and the dialog's callback handles the
                // unauthorised case.
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException exception)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () => HandleUnauthorizedException(exception));
                return;
            }

            _isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;

            // Views are looked up after SetContentView. This must happen before
            // ParseChecklistQuestion, which sets the spinner adapter, and before SetupUi, which
            // indexes into the lists that ParseChecklistQuestion loaded.
            SetContentView(Resource.Layout.checklist_picker);

            _toolbar = FindViewById<Toolbar>(Resource.Id.tlb_toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txt_toolbar_title);

            _txtQuestionType = FindViewById<TextView>(Resource.Id.txt_question_type);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txt_question);
            _spnSelector = FindViewById<Spinner>(Resource.Id.spn_question_selector);
            _btnSubmit = FindViewById<MaterialButton>(Resource.Id.btn_submit);
            _documentIconLayout = FindViewById<RelativeLayout>(Resource.Id.document_list_icon_container);

            ParseChecklistQuestion();
            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Only the toolbar's up arrow is handled here, and it runs the same back logic; any
            // other item goes to the base class.
            if (item.ItemId != Android.Resource.Id.Home)
                return base.OnOptionsItemSelected(item);

            OnBackPressed();
            return true;
        }

        public override void OnBackPressed()
        {
            // Index 0 means either the first question or asset/project mode, where the index is
            // never set. Leaving from there abandons the run, so saved progress is deleted before
            // returning to the checklist list. If deletion fails on authentication, a dialog is
            // shown and the screen stays open.
            if (_checklistIndex == 0)
            {
                try
                {
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException exception)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => HandleUnauthorizedException(exception));
                    return;
                }

                ReturnToChecklists();
            }
            else
            {
                // Otherwise the stored index moves back one before this activity closes, so the
                // previous question becomes active again; for example, index 3 goes back to 2.
                UpdateChecklistProgress(_checklistIndex - 1);

                base.OnBackPressed();
                Finish();
            }
        }

        void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_back_24dp, Resource.Color.iconColor));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtToolbarTitle.Text = _checklist.Name;

            // Tapping the title acts like back, including the progress reset at index 0.
            _txtToolbarTitle.Click += (sender, args) =>
            {
                OnBackPressed();
            };

            // The document icon is shown only when the checklist has at least one attached file. A
            // null ChecklistFiles makes the comparison false, which hides the icon.
            if (_checklist.ChecklistFiles?.Count > 0)
            {
                _documentIconLayout.Visibility = ViewStates.Visible;
                _documentIconLayout.Click += btnDocumentList_Click;
            }
            else
            {
                _documentIconLayout.Visibility = ViewStates.Gone;
            }

            _spnSelector.ItemSelected += spnSelector_OnItemSelected;
            _btnSubmit.Click += btnSubmit_Click;

            if (_isAssetSelection)
            {
                _txtQuestionType.Text = "Select Asset";
                _txtQuestion.Text = "Please select the Asset from the list that this checklist applies to:";

                // Set initial asset selection
                var previouslySelectedAsset = ChecklistProvider.GetLastAsset();
                // The last saved asset is restored only if it is still in the filtered list. The
                // spinner position is its index in that list, and Submit is enabled because a
                // valid choice already exists.
                if (previouslySelectedAsset != null && _assets != null && _assets.Any(a => a.Id == previouslySelectedAsset.Id))
                {
                    _selectedAsset = previouslySelectedAsset;
                    _spnSelector.SetSelection(_assets.IndexOf(_assets.FirstOrDefault(a => a.Id == _selectedAsset.Id)));
                    _btnSubmit.Enabled = true;
                }
            }
            else if (_isProjectSelection)
            {
                _txtQuestionType.Text = "Select Project";
                _txtQuestion.Text = "Please select the Project from the list that this checklist applies to:";

                // Set initial project selection
                var previouslySelectedProject = ChecklistProvider.GetLastProject();
                // Same restore rule for projects: the last project is reselected by its index only
                // when a project with the same ProjectId is still in the organisation's list.
                if (previouslySelectedProject != null && _projects.Any(p => p.ProjectId == previouslySelectedProject.ProjectId))
                {
                    _selectedProject = previouslySelectedProject;
                    _spnSelector.SetSelection(_projects.IndexOf(_projects.FirstOrDefault(p => p.ProjectId == _selectedProject.ProjectId)));
                    _btnSubmit.Enabled = true;
                }
            }
            else
            {
                _txtQuestionType.Text = "Question";
                // Null-conditional, so a missing question leaves the text empty instead of
                // throwing here.
                _txtQuestion.Text = _checklistQuestion?.Text;
            }
        }

        /// <summary>
        /// Loads the items for the current mode and fills the spinner. On any early return (failed
        /// load, empty list, missing question) the spinner gets no adapter and a dialog takes over.
        /// </summary>
        void ParseChecklistQuestion()
        {
            if (_isAssetSelection)
            {
                try
                {
                    // When the checklist names an asset type, only offline assets of that type are
                    // offered; otherwise every offline asset is offered.
                    _assets = _checklist.AssetTypeId.HasValue
                        ? AssetProvider.LoadOfflineAll().Where(a => a.AssetTypeId == _checklist.AssetTypeId).ToList()
                        : AssetProvider.LoadOfflineAll();
                }
                catch (Exception exception)
                {
                    // Any load failure is treated as needing re-authentication, and the dialog's
                    // callback logs the exception and signs out.
                    PlatformUi.ShowInformation(this, "Please login to re-authenticate", "Error While Loading Assets", () => LogExceptionAndSignOut(exception));
                    return;
                }

                // With no matching assets the run cannot go on. After the dialog, progress is
                // deleted and the user is sent back to the checklist list.
                if (_assets.Count == 0)
                {
                    PlatformUi.ShowInformation(this, "Please reconfigure your checklist and try again", "No Assets Exist", () =>
                    {
                        try
                        {
                            ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                        }
                        catch (UserNotAuthenticatedException exception)
                        {
                            PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => LogExceptionAndSignOut(exception));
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
                // Projects come from the current organisation's info. An empty list triggers the
                // same reset-and-return path used for assets.
                var orgInfo = OrganisationProvider.GetCurrentOrganisationInfo();
                _projects = orgInfo.Projects;

                if (_projects.Count == 0)
                {
                    PlatformUi.ShowInformation(this, "Please reconfigure your checklist and try again", "No Projects Exist", () =>
                    {
                        try
                        {
                            ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                        }
                        catch (UserNotAuthenticatedException exception)
                        {
                            PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => HandleUnauthorizedException(exception));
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
                // The active index is zero-based while question Sequence starts at 1; for example,
                // index 2 selects the question with Sequence 3.
                _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();
                _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);
                if (_checklistQuestion == null)
                {
                    PlatformUi.HandleInvalidChecklistQuestion(this);
                    return;
                }

                var questionConfigurationJson = _checklistQuestion.ConfigurationJson;
                // The configuration JSON holds the selectable options. Their Text values become
                // spinner rows in the same order, so a spinner position maps directly to an
                // option.
                _optionsConfiguration = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(questionConfigurationJson);

                PopulateSpinner(_optionsConfiguration.SelectListOptions.Select(x => x.Text).ToList());
            }
        }

        void PopulateSpinner(IList<string> spinnerItems)
        {
            _spnSelector.SetPadding(0, 5, 5, 5);
            var adapter = new ArrayAdapter<string>(this, Resource.Layout.spinner_options, spinnerItems);
            // Dropdown rows use the platform's checked list item layout, while the closed spinner
            // uses the app's spinner_options layout.
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleListItemChecked);
            _spnSelector.Adapter = adapter;
        }

        /// <summary>
        /// Maps the spinner position to the item at the same index in whichever list filled the
        /// spinner. Asset and project choices are saved at once as the last value, so SetupUi can
        /// restore them next time. A question option is kept only in memory until Submit.
        /// </summary>
        void spnSelector_OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_isAssetSelection)
            {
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
                _selectedOption = _optionsConfiguration.SelectListOptions.ElementAt(e.Position);
            }

            // Any selection, in every mode, enables Submit.
            _btnSubmit.Enabled = true;
        }

        /// <summary>
        /// Writes the index both to the provider's active index and into the progress object before
        /// saving, so the two stay in step.
        /// </summary>
        void UpdateChecklistProgress(int nextQuestionIndex)
        {
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;

            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        /// <summary>
        /// Builds an answer keyed by template id and current question id. It only makes sense in
        /// question mode, where _checklistQuestion is set.
        /// </summary>
        void SaveChecklistAnswer(string answer, ChecklistSeverityFlags severity)
        {
            ChecklistAnswer checklistAnswer = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };
            ChecklistProvider.SaveAnswer(checklistAnswer);
        }

        void btnSubmit_Click(object sender, EventArgs e)
        {
            if (_isAssetSelection)
            {
                try
                {
                    // The submission request for this template is loaded, given the chosen asset
                    // id, and saved back as a whole.
                    var request = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                    request.AssetId = _selectedAsset.Id;
                    ChecklistProvider.SaveSubmissionRequest(request);
                }
                catch (UserNotAuthenticatedException exception)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Saving Answer", () => HandleUnauthorizedException(exception));
                    return;
                }
            }
            else if (_isProjectSelection)
            {
                try
                {
                    var request = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                    request.ProjectId = _selectedProject.ProjectId;
                    ChecklistProvider.SaveSubmissionRequest(request);
                }
                catch (UserNotAuthenticatedException exception)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Saving Answer", () => HandleUnauthorizedException(exception));
                    return;
                }
            }

            // Stays false unless the chosen option's SeverityIfSelected is Critical.
            var showGoodLink = false;
            // Picks the next stage. After asset selection, project selection follows if the
            // checklist requires it; every other path, including project mode, goes on to
            // questions.
            if (_isAssetSelection && _checklist.RequireProjectSelection)
            {
                _checklistProgress.NextStage = ChecklistStages.ProjectSelection;
                ChecklistProvider.SaveProgress(_checklistProgress);
            }
            else
            {
                _checklistProgress.NextStage = ChecklistStages.Question;
                ChecklistProvider.SaveProgress(_checklistProgress);
                // Only question mode has options. Asset and project mode just save the stage and
                // move on without changing the index.
                if (_optionsConfiguration != null)
                {
                    // The next index skips SkipAhead questions; for example, from index 2 with
                    // SkipAhead 1 the next index is 4, which is the question with Sequence 5.
                    UpdateChecklistProgress(_checklistIndex + 1 + _selectedOption.SkipAhead);

                    // Severity is looked up from the configuration by the option's text, not read
                    // from the option itself.
                    SaveChecklistAnswer(_selectedOption.Text, _optionsConfiguration.GetSeverityForAnswer(_selectedOption.Text));

                    showGoodLink = _selectedOption.SeverityIfSelected == ChecklistSeverityFlags.Critical;
                }
            }

            // PlatformUi opens the screen for the saved NextStage and receives the showGoodLink
            // flag.
            PlatformUi.LoadNextChecklistQuestion(this, _checklistProgress.NextStage, showGoodLink);
        }

        /// <summary>
        /// Hides the keyboard, turns off the document list hints, logs the navigation, then opens
        /// the checklist document list with a slide-in from the right.
        /// </summary>
        void btnDocumentList_Click(object sender, EventArgs e)
        {
            PlatformUi.HideKeyboard(this);

            ChecklistProvider.SetDocumentsListHintsVisibility(false);

            Logger.LogEvent("ChecklistPickerActivity: Navigate to checklist document list");

            NavigateTo(typeof(ChecklistDocumentListActivity), null, Resource.Animation.slide_from_right, Resource.Animation.slide_to_left);
        }

        void ReturnToChecklists()
        {
            // Goes to the landing page with a serialised true as its parameter and the trailing
            // true flag, then finishes this activity so it is not left on the back stack.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.slide_from_left, Resource.Animation.slide_to_right, true);
            Finish();
        }
    }
}
