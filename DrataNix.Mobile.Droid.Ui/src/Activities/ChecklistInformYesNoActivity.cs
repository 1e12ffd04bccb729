/*
 * Shows one checklist step at a time on a screen with four buttons: either the active question
 * (informational, yes/no, select list or log on/off) or, when the launching intent asks for it,
 * the closing summary. OnCreate reads two JSON boolean extras and loads the active checklist and
 * its saved progress. It then finds the question whose Sequence is the active index plus one and
 * deserializes its configuration into at most one of four configuration fields, which SetupUi
 * tests to pick a layout. Each answer click follows the same order: work out the next index as
 * current index plus one plus the option's skip-ahead, persist it, save the answer with its
 * severity, then ask PlatformUi to load the next step. Finishing marks the progress complete,
 * stamps the submission's finish time and uploads only when internet access is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using AToolbar = AndroidX.AppCompat.Widget.Toolbar;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChecklistInformYesNoActivity : BaseActivity
    {
        private AToolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtQuestionType;
        private TextView _txtQuestion;
        private MaterialButton _btnOption1;
        private MaterialButton _btnOption2;
        private MaterialButton _btnOption3;
        private MaterialButton _btnOption4;
        private RelativeLayout _documentIconLayout;

        /// <summary>
        /// ParseChecklistQuestion sets only the field that matches the question's type. SetupUi
        /// tests them in the order informational, yes/no, select list, log on/off, and shows an
        /// error if all four are null.
        /// </summary>
        private ChecklistInformationalQuestionConfiguration _informConfiguration;
        private ChecklistYesNoQuestionConfiguration _yesNoConfiguration;
        private ChecklistSelectListQuestionConfiguration _optionsConfiguration;
        private ChecklistLogOnOrOffQuestionConfiguration _logOnlogOffConfiguration;

        private ChecklistTemplateWithQuestions _checklist;
        private ChecklistQuestionSimple _checklistQuestion;
        private ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based position of the current question. The question shown is the one whose
        /// Sequence equals this plus one, so index 2 shows Sequence 3.
        /// </summary>
        private int _checklistIndex;

        /// <summary>
        /// Set from the "SerializedParameter" extra. When true, no question is parsed and the
        /// summary layout is shown.
        /// </summary>
        private bool _isSummary;
        /// <summary>
        /// Set from the "SerializedParameter1" extra. In summary mode it chooses the checklist's
        /// critical message over the success text.
        /// </summary>
        private bool _isCritical;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            try
            {
                // If the extra is missing or not a JSON boolean, the exception is swallowed and
                // the flag keeps its default of false, so the activity falls back to question
                // mode.
                _isSummary = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter"));
            }
            catch (Exception) { }
            try
            {
                _isCritical = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter1"));
            }
            catch { }

            _checklist = ChecklistProvider.GetActiveChecklist();
            try
            {
                // Progress must load before any view is bound, because every answer and navigation
                // path writes back into _checklistProgress.
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException ex)
            {
                // The return below happens before SetContentView, so on an authentication failure
                // the activity shows only this dialog, and its callback hands the exception to
                // HandleUnauthorizedException.
                PlatformUi.ShowInformation(
                    this,
                    "You are not authenticated. Please login.",
                    "Error While Loading Progress",
                    () =>
                    {
                        HandleUnauthorizedException(ex);
                    });
                return;
            }

            SetContentView(Resource.Layout.Checklist_Question_Inform);
            _toolbar = FindViewById<AToolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtQuestionType = FindViewById<TextView>(Resource.Id.txtQuestionType);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txtQuestion);
            _btnOption1 = FindViewById<MaterialButton>(Resource.Id.btnOption1);
            _btnOption2 = FindViewById<MaterialButton>(Resource.Id.btnOption2);
            _btnOption3 = FindViewById<MaterialButton>(Resource.Id.btnOption3);
            _btnOption4 = FindViewById<MaterialButton>(Resource.Id.btnOption4);
            _documentIconLayout = FindViewById<RelativeLayout>(Resource.Id.documentIconLayout);
            // In summary mode _checklistQuestion stays null. SetupUi branches to the summary
            // layout before it reads the question text.
            if (!_isSummary)
            {
                ParseChecklistQuestion();
                // ParseChecklistQuestion has already reported the invalid question. Skipping
                // SetupUi avoids dereferencing the null question.
                if (_checklistQuestion == null) return;
            }
            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Only the toolbar's up arrow is handled here, and it is routed through the same logic
            // as the hardware back button.
            if (item.ItemId != Android.Resource.Id.Home) return base.OnOptionsItemSelected(item);

            OnBackPressed();
            return true;
        }

        public override void OnBackPressed()
        {
            // Going back from the summary behaves exactly like pressing Finish.
            if (_isSummary)
            {
                FinishChecklist();
            }
            else if (_checklistIndex != 0)
            {
                // Moves the saved position back one step before closing, so at index 3 the saved
                // index becomes 2.
                UpdateChecklistProgress(_checklistIndex - 1);
                base.OnBackPressed();
                Finish();
            }
            else
            {
                // At the first question, going back abandons the checklist: saved progress is
                // deleted before returning to the landing page.
                try
                {
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException ex)
                {
                    PlatformUi.ShowInformation(
                        this,
                        "You are not authenticated. Please login.",
                        "Error While Resetting Progress",
                        () =>
                        { 
                            HandleUnauthorizedException(ex);
                        });
                    return;
                }

                ReturnToChecklists();
            }
        }

        private void SetupUi()
        {
            // Setup toolbar
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(this.TintedDrawableFromResource(Resource.Drawable.ic_back, Resource.Color.toolbarIconTintColor));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            _txtToolbarTitle.Text = _checklist.Name;
            // Tapping the title behaves the same as pressing back.
            _txtToolbarTitle.Click += (sender, args) => OnBackPressed();

            // Setup document icon
            if (_checklist.ChecklistFiles?.Count > 0)
            {
                _documentIconLayout.Visibility = ViewStates.Visible;
                _documentIconLayout.Click += btnDocumentList_Click;
            }
            else
            {
                // A null ChecklistFiles makes ?.Count null, and null > 0 is false, so a missing
                // list also hides the icon.
                _documentIconLayout.Visibility = ViewStates.Gone;
            }

            // This must come before the question text, because _checklistQuestion is null in
            // summary mode.
            if (_isSummary)
            {
                ConfigureUiForSummary();
                return;
            }

            // Setup Question text
            _txtQuestionType.Text = "Question";
            _txtQuestion.Text = _checklistQuestion.Text;

            if (_informConfiguration != null)
            {
                ConfigureUiForInformational();
                return;
            }

            if (_yesNoConfiguration != null)
            {
                ConfigureUiForYesNo();
                return;
            }

            if (_optionsConfiguration != null)
            {
                ConfigureUiForSelectList();
                return;
            }

            if (_logOnlogOffConfiguration != null)
            {
                ConfigureUiForLogOnLogOff();
                return;
            }

            // Reached when the question type matched none of the four known types, leaving every
            // configuration field null.
            PlatformUi.ShowInformation(this, "Unable to load checklist question. Please try again.", "Error", ReturnToChecklists);
        }

        private void ConfigureUiForSelectList()
        {
            // Unused buttons are hidden from the bottom up: with two options, buttons 3 and 4 are
            // gone and buttons 1 and 2 stay.
            var noOfOptions = _optionsConfiguration.SelectListOptions.Count;
            if (noOfOptions < 4)
            {
                _btnOption4.Visibility = ViewStates.Gone;
            }
            if (noOfOptions < 3)
            {
                _btnOption3.Visibility = ViewStates.Gone;
            }
            if (noOfOptions < 2)
            {
                _btnOption2.Visibility = ViewStates.Gone;
            }
            var btns = new List<MaterialButton>() { _btnOption1, _btnOption2, _btnOption3, _btnOption4 };
            var btnClicks = new List<EventHandler>() { btnOption1_Click, btnOption2_Click, btnOption3_Click, btnOption4_Click };
            // Buttons are labelled from the list by index after this call, and the option click
            // handlers read SelectListOptions by the same index. Button N therefore always maps to
            // entry N-1 of the list as it stands after this line.
            _optionsConfiguration.SelectListOptions.Reverse();
            for (int i = 0; i < noOfOptions; i++)
            {
                // A single line with an end ellipsis stops long option text from growing the
                // button.
                btns[i].Ellipsize = TextUtils.TruncateAt.End;
                btns[i].SetMaxLines(1);
                btns[i].Text = _optionsConfiguration.SelectListOptions[i].Text;
                btns[i].Click += btnClicks[i];
            }
        }

        private void ConfigureUiForYesNo()
        {
            // Yes/no uses buttons 2 and 3. Button 1 is kept only when N/A is allowed.
            _btnOption2.Text = "No";
            _btnOption2.Click += btnNo_Click;
            _btnOption3.Text = "Yes";
            _btnOption3.Click += btnYes_Click;
            _btnOption4.Visibility = ViewStates.Gone;

            if (!_yesNoConfiguration.AllowNA)
            {
                _btnOption1.Visibility = ViewStates.Gone;
            }
            else
            {
                _btnOption1.Text = "N/A";
                // The N/A button is tinted grey so it stands apart from the Yes and No answers.
                _btnOption1.Background = this.TintedDrawable(_btnOption1.Background, Resource.Color.greyColour);
                _btnOption1.Click += btnNA_Click;
            }
        }

        private void ConfigureUiForSummary()
        {
            _txtQuestionType.Text = "Summary";
            // _isCritical comes from the intent extra set by the step that led here.
            _txtQuestion.Text = _isCritical ? _checklist.CriticalMessage : "Checklist has been successfully completed";

            _btnOption1.Text = "Finish";
            _btnOption1.Click += btnFinish_Click;

            _btnOption2.Visibility = ViewStates.Gone;
            _btnOption3.Visibility = ViewStates.Gone;
            _btnOption4.Visibility = ViewStates.Gone;
        }

        private void ConfigureUiForInformational()
        {
            // A scrolling movement method lets long informational text scroll inside the TextView
            // instead of being cut off.
            _txtQuestion.MovementMethod = new ScrollingMovementMethod();
            _btnOption1.Text = "Next";
            _btnOption1.Click += btnSubmit_Click;
            _btnOption2.Visibility = ViewStates.Gone;
            _btnOption3.Visibility = ViewStates.Gone;
            _btnOption4.Visibility = ViewStates.Gone;
        }

        private void ConfigureUiForLogOnLogOff()
        {
            // Button 1 is Log Off and button 2 is Log On. Buttons 3 and 4 are not used.
            _btnOption1.Text = "Log Off";
            _btnOption1.Click += btnLogOff_Click;

            _btnOption2.Text = "Log On";
            _btnOption2.Click += btnLogOn_Click;

            _btnOption3.Visibility = ViewStates.Gone;
            _btnOption4.Visibility = ViewStates.Gone;
        }

        private void btnOption1_Click(object sender, EventArgs e)
        {
            // Example: at index 2 with SkipAhead 1, the next index is 4, so the next screen shows
            // Sequence 5. The answer is saved while _checklistQuestion is still the current
            // question.
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[0].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[0].Text, _optionsConfiguration.SelectListOptions[0].SeverityIfSelected);

            // A Critical severity on the chosen option is passed on to LoadNextChecklistQuestion.
            var isCritical = _optionsConfiguration.SelectListOptions[0].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnOption2_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[1].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[1].Text, _optionsConfiguration.SelectListOptions[1].SeverityIfSelected);


            var isCritical = _optionsConfiguration.SelectListOptions[1].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnOption3_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[2].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[2].Text, _optionsConfiguration.SelectListOptions[2].SeverityIfSelected);


            var isCritical = _optionsConfiguration.SelectListOptions[2].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnOption4_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[3].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[3].Text, _optionsConfiguration.SelectListOptions[3].SeverityIfSelected);


            var isCritical = _optionsConfiguration.SelectListOptions[3].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnNA_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnNA;
            UpdateChecklistProgress(nextQuestionIndex);
            // N/A is stored with a null Value, which keeps it distinct from the "True" and "False"
            // strings used for Yes and No.
            SaveChecklistAnswer(null, _yesNoConfiguration.SeverityOnNA);

            var isCritical = _yesNoConfiguration.SeverityOnNA == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnNo;
            UpdateChecklistProgress(nextQuestionIndex);
            // bool.ToString() yields "False" here and "True" in the Yes handler.
            SaveChecklistAnswer(false.ToString(), _yesNoConfiguration.SeverityOnNo);

            var isCritical = _yesNoConfiguration.SeverityOnNo == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnYes;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(true.ToString(), _yesNoConfiguration.SeverityOnYes);

            var isCritical = _yesNoConfiguration.SeverityOnYes == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, isCritical);
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // Informational steps store no answer and never pass a critical flag. They only
            // advance by one plus SkipAhead.
            UpdateChecklistProgress(_checklistIndex + 1 + _informConfiguration.SkipAhead);
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, false);
        }

        private void btnFinish_Click(object sender, EventArgs args)
        {
            FinishChecklist();
        }

        private void btnDocumentList_Click(object sender, EventArgs e)
        {
            PlatformUi.HideKeyboard(this);

            // Hide documents list hints
            ChecklistProvider.SetDocumentsListHintsVisibility(false);

            Logger.LogEvent("ChecklistInformYesNoActivity: Navigate to checklist document list");
            NavigateTo(typeof(ChecklistDocumentListActivity), null, Resource.Animation.slide_in_left, Resource.Animation.slide_out_left, false);
        }

        private void FinishChecklist()
        {
            // Completion is saved before the submission is loaded, so it persists even if the
            // authentication check below fails.
            _checklistProgress.IsComplete = true;
            ChecklistProvider.SaveProgress(_checklistProgress);

            try
            {
                var submissionRequest = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                // The finish time is recorded in UTC on the stored submission request.
                submissionRequest.FinishedDateTimeUtc = DateTime.UtcNow;
                ChecklistProvider.SaveSubmissionRequest(submissionRequest);
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(
                    this,
                    "You are not authenticated. Please login.",
                    "Error While Saving Checklist",
                    () =>
                    {
                        HandleUnauthorizedException(ex);
                    });
                return;
            }

            // With no internet access the submission stays saved on the device and the user goes
            // straight back to the landing page.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                // Don't attempt to upload. We are not connected.
                ReturnToChecklists();
                return;
            }

            // The loader is shown here. Each of the three callbacks hides it before navigating.
            SharedUi.UploadPendingChecklists(
                this,
                showLoader: true,
                onError: UploadPendingChecklists_onError,
                onUploaded: UploadPendingChecklists_onUploaded,
                onCancelled: UploadPendingChecklists_onCancelled,
                isOnline: true);
        }

        private void btnLogOn_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _logOnlogOffConfiguration.SkipAheadOnLogOn;
            UpdateChecklistProgress(nextQuestionIndex);
            // Log On is stored as "True" and Log Off as "False", with the severity from
            // GetSeverityForAnswer. Neither handler passes a critical flag.
            SaveChecklistAnswer(true.ToString(), _logOnlogOffConfiguration.GetSeverityForAnswer(true));
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, false);
        }

        private void btnLogOff_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _logOnlogOffConfiguration.SkipAheadOnLogOff;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(false.ToString(), _logOnlogOffConfiguration.GetSeverityForAnswer(false));
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, false);
        }

        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            LogExceptionAndContinue(ex);
            ReturnToChecklists();
        }

        /// <summary>
        /// The success value is not checked: a successful or failed upload both return to the
        /// landing page.
        /// </summary>
        private void UploadPendingChecklists_onUploaded(bool success)
        {
            PlatformUi.HideLoader();
            ReturnToChecklists();
        }

        private void UploadPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckInform: Upload checklists cancelled");
            PlatformUi.HideLoader();
            // Navigation happens only after the user dismisses the dialog, because
            // ReturnToChecklists is passed as its callback.
            PlatformUi.ShowInformation(this, "Upload will be attempted at a later stage", "Upload Cancelled", ReturnToChecklists);
        }

        private void ParseChecklistQuestion()
        {
            // The active index comes from the provider, which UpdateChecklistProgress set on the
            // previous screen.
            _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();

            // Sequence is one-based, hence the +1. No match means the saved index points past the
            // last question.
            _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);
            if (_checklistQuestion == null)
            {
                PlatformUi.HandleInvalidChecklistQuestion(this);
                return;
            }

            var q = _checklistQuestion.ConfigurationJson;
            // An unknown question type matches no case and leaves every configuration field null,
            // which SetupUi reports as an error.
            switch (_checklistQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Informational:
                    _informConfiguration = JsonConvert.DeserializeObject<ChecklistInformationalQuestionConfiguration>(q);
                    break;
                case ChecklistQuestionTypes.YesNo:
                    _yesNoConfiguration = JsonConvert.DeserializeObject<ChecklistYesNoQuestionConfiguration>(q);
                    break;
                case ChecklistQuestionTypes.SelectList:
                    _optionsConfiguration = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(q);
                    break;
                case ChecklistQuestionTypes.LogOnOrOff:
                    _logOnlogOffConfiguration = JsonConvert.DeserializeObject<ChecklistLogOnOrOffQuestionConfiguration>(q);
                    break;
            }
        }

        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            // The index is written in two places: the provider's active index, which the next
            // screen's ParseChecklistQuestion reads, and the saved progress record.
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        private void SaveChecklistAnswer(string answer, ChecklistSeverityFlags severity)
        {
            // ChecklistAnswer here is the alias for the Mobile.Common model, not the API model of
            // the same name.
            var checklistAnswer = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };
            ChecklistProvider.SaveAnswer(checklistAnswer);
        }

        private void ReturnToChecklists()
        {
            // Passes a JSON-serialized true as the landing page's parameter, then finishes this
            // activity so it does not remain behind it.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.slide_in_right, Resource.Animation.slide_out_right, true);
            Finish();
        }
    }
}
