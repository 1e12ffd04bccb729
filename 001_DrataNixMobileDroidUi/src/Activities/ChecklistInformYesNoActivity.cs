/*
 * Shows one step of the active checklist: a single question (informational, yes/no, select list or
 * log on/off) or, in summary mode, the closing message. Four shared buttons are relabelled, hidden
 * and given click handlers according to the question type. OnCreate reads the summary and critical
 * flags from the intent, loads the checklist and its saved progress, and then parses the current
 * question before SetupUi builds the screen. Each answer handler computes the next index as
 * current + 1 + skip-ahead, saves it through UpdateChecklistProgress, saves the answer with its
 * severity, and asks PlatformUi to load the next step. Finishing marks progress complete, stamps
 * the submission and uploads when online.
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
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using Google.Android.Material.Button;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// Locked to portrait; a new instance is created for each question or summary step rather than
    /// reusing one screen.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistInformYesNoActivity : BaseActivity
    {
        private Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtQuestionType;
        private TextView _txtQuestion;
        private MaterialButton _btnOption1;
        private MaterialButton _btnOption2;
        private MaterialButton _btnOption3;
        private MaterialButton _btnOption4;
        /// <summary>
        /// After ParseChecklistQuestion at most one of these four configurations is non-null.
        /// SetupUi and the click handlers rely on that to decide the layout and which skip-ahead
        /// and severity values apply.
        /// </summary>
        private ChecklistInformationalQuestionConfiguration _informConfiguration;
        private ChecklistYesNoQuestionConfiguration _yesNoConfiguration;
        private ChecklistSelectListQuestionConfiguration _optionsConfiguration;
        private ChecklistLogOnOrOffQuestionConfiguration _logOnlogOffConfiguration;
        private ChecklistTemplateWithQuestions _checklist;
        private ChecklistQuestionSimple _checklistQuestion;
        private ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based position in the checklist. The question shown is the one whose Sequence
        /// equals this value + 1.
        /// </summary>
        private int _checklistIndex;
        /// <summary>
        /// True when this instance shows the closing summary instead of a question; it changes the
        /// behaviour of back navigation and the toolbar.
        /// </summary>
        private bool _isSummary;
        /// <summary>
        /// Only read in summary mode, to choose between the checklist's critical message and the
        /// success text.
        /// </summary>
        private bool _isCritical;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            try
            {
                // If the extra is missing or is not a JSON boolean, the exception is swallowed and
                // the flag keeps its default of false, so the screen behaves as a question step.
                _isSummary = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter"));
            }
            catch (Exception)
            {
            }

            try
            {
                // Failure here leaves _isCritical false, so the summary falls back to the success
                // message.
                _isCritical = JsonConvert.DeserializeObject<bool>(Intent.GetStringExtra("SerializedParameter1"));
            }
            catch
            {
            }

            _checklist = ChecklistProvider.GetActiveChecklist();

            try
            {
                // On an authentication failure the method returns before SetContentView, so no
                // views are bound. The dialog's callback hands the exception to
                // HandleUnauthorizedException.
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException e)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () => { HandleUnauthorizedException(e); });
                return;
            }

            SetContentView(Resource.Layout.ChecklistInformYesNoActivity);

            _toolbar = FindViewById<Toolbar>(Resource.Id.ChecklistInformToolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.ChecklistInformToolbarTextView);
            _txtQuestionType = FindViewById<TextView>(Resource.Id.CkeckListInformQuestionYesNoTypeTextview);
            _txtQuestion = FindViewById<TextView>(Resource.Id.CkeckListInformYsNoQuestionTextView);
            _btnOption1 = FindViewById<MaterialButton>(Resource.Id.ChecklistInformBtnOption1);
            _btnOption2 = FindViewById<MaterialButton>(Resource.Id.ChecklistInformBtnOption2);
            _btnOption3 = FindViewById<MaterialButton>(Resource.Id.ChecklistInformBtnOption3);
            _btnOption4 = FindViewById<MaterialButton>(Resource.Id.ChecklistInformBtnOption4);

            // In summary mode no question is parsed and _checklistIndex stays 0. OnBackPressed
            // checks _isSummary first, so that zero never triggers the progress-delete branch.
            if (!_isSummary)
            {
                ParseChecklistQuestion();
            }
            SetupUi();
        }

        /// <summary>
        /// The toolbar's up arrow (Home) is routed to the same back logic. All other menu items
        /// fall through to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Android.Resource.Id.Home)
            {
                return base.OnOptionsItemSelected(item);
            }

            OnBackPressed();

            return true;
        }

        /// <summary>
        /// Summary mode finishes the checklist. On the first question the saved progress is deleted
        /// and the user returns to the checklist list. Otherwise the stored index is set to
        /// _checklistIndex - 1, whatever skip brought the user here: from index 5 it stores 4, even
        /// if index 5 was reached by skipping from 2.
        /// </summary>
        public override void OnBackPressed()
        {
            if (_isSummary)
            {
                FinishChecklist();
                return;
            }

            if (_checklistIndex == 0)
            {
                try
                {
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException e)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => { HandleUnauthorizedException(e); });
                    return;
                }
                ReturnToChecklists();
                return;
            }

            UpdateChecklistProgress(_checklistIndex - 1);

            base.OnBackPressed();
            Finish();
        }

        private void SetupUi()
        {
            // The default title is hidden because the custom TextView shows the checklist name.
            // That TextView is also made clickable as a second back control.
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.icon_menu_back);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtToolbarTitle.Text = _checklist.Name;
            _txtToolbarTitle.Click += (sender, args) => { OnBackPressed(); };

            if (_isSummary)
            {
                ConfigureUiForSummary();
                return;
            }

            // Null when ParseChecklistQuestion found no question with the expected Sequence;
            // HandleInvalidChecklistQuestion has already been called, so the question area is left
            // unconfigured.
            if (_checklistQuestion == null)
            {
                return;
            }

            _txtQuestionType.Text = "Question";
            _txtQuestion.Text = _checklistQuestion.Text;

            // Question types that set none of the four configurations (Date, Environmental,
            // MultipleSelect, Slider or unknown) end in the error dialog, which returns to the
            // checklist list.
            if (_informConfiguration != null)
            {
                ConfigureUiForInformational();
            }
            else if (_yesNoConfiguration != null)
            {
                ConfigureUiForYesNo();
            }
            else if (_optionsConfiguration != null)
            {
                ConfigureUiForSelectList();
            }
            else if (_logOnlogOffConfiguration != null)
            {
                ConfigureUiForLogOnLogOff();
            }
            else
            {
                PlatformUi.ShowInformation(this, "Unable to load checklist question. Please try again.", "Error", ReturnToChecklists);
            }
        }

        /// <summary>
        /// Buttons beyond the number of options are hidden from the highest down. For example, 2
        /// options leave buttons 1 and 2 visible and hide 3 and 4.
        /// </summary>
        private void ConfigureUiForSelectList()
        {
            var answerCount = _optionsConfiguration.SelectListOptions.Count;

            if (answerCount < 4)
            {
                _btnOption4.Visibility = ViewStates.Gone;
            }

            if (answerCount < 3)
            {
                _btnOption3.Visibility = ViewStates.Gone;
            }

            if (answerCount < 2)
            {
                _btnOption2.Visibility = ViewStates.Gone;
            }

            var btnOptions = new List<MaterialButton> { _btnOption1, _btnOption2, _btnOption3, _btnOption4 };
            var buttonClickLogic = new List<EventHandler>() { btnOption1_Click, btnOption2_Click, btnOption3_Click, btnOption4_Click };
            // Reverses the list in place before labelling, so button 1 shows the last option as
            // deserialized. The btnOptionN_Click handlers index the same reversed list, so each
            // button's text and saved answer refer to the same option. For example, options A, B,
            // C show as C, B, A.
            _optionsConfiguration.SelectListOptions.Reverse();

            for (int i = 0; i < answerCount; i++)
            {
                // Long option text is cut to a single line ending in an ellipsis, so the buttons
                // keep their height.
                btnOptions[i].Ellipsize = TextUtils.TruncateAt.End;
                btnOptions[i].SetMaxLines(1);
                btnOptions[i].Text = _optionsConfiguration.SelectListOptions[i].Text;
                btnOptions[i].Click += buttonClickLogic[i];
            }
        }

        /// <summary>
        /// No goes on button 2 and Yes on button 3. Button 1 becomes a grey-tinted N/A only when
        /// the configuration allows it, and is hidden otherwise.
        /// </summary>
        private void ConfigureUiForYesNo()
        {
            _btnOption2.Text = "No";
            _btnOption2.Click += btnNo_Click;
            _btnOption3.Text = "Yes";
            _btnOption3.Click += btnYes_Click;
            _btnOption4.Visibility = ViewStates.Gone;

            if (!_yesNoConfiguration.AllowNA)
            {
                _btnOption1.Visibility = ViewStates.Gone;
                return;
            }

            _btnOption1.Text = "N/A";
            _btnOption1.Background = StyleHelper.SetTint(_btnOption1.Background, ContextCompat.GetColor(this, Resource.Color.telematics_grey_dark));
            _btnOption1.Click += btnNA_Click;
        }

        /// <summary>
        /// Only one Finish button is shown. It leads to the same FinishChecklist path as back
        /// navigation in summary mode.
        /// </summary>
        private void ConfigureUiForSummary()
        {
            _txtQuestionType.Text = "Summary";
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

        /// <summary>
        /// Log Off is placed on button 1 and Log On on button 2; the remaining two buttons are
        /// hidden.
        /// </summary>
        private void ConfigureUiForLogOnLogOff()
        {
            _btnOption1.Text = "Log Off";
            _btnOption1.Click += btnLogOff_Click;
            _btnOption2.Text = "Log On";
            _btnOption2.Click += btnLogOn_Click;
            _btnOption3.Visibility = ViewStates.Gone;
            _btnOption4.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// The four option handlers differ only in the list position they read. For example, at
        /// index 3 with SkipAhead 2 the stored index becomes 6, so the question with Sequence 7
        /// loads next. Progress is saved before the answer, and the option's severity decides the
        /// critical flag passed on.
        /// </summary>
        private void btnOption1_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[0].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[0].Text, _optionsConfiguration.SelectListOptions[0].SeverityIfSelected);

            var critical = _optionsConfiguration.SelectListOptions[0].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        private void btnOption2_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[1].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[1].Text, _optionsConfiguration.SelectListOptions[1].SeverityIfSelected);

            var critical = _optionsConfiguration.SelectListOptions[1].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        private void btnOption3_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[2].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[2].Text, _optionsConfiguration.SelectListOptions[2].SeverityIfSelected);

            var critical = _optionsConfiguration.SelectListOptions[2].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        private void btnOption4_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _optionsConfiguration.SelectListOptions[3].SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(_optionsConfiguration.SelectListOptions[3].Text, _optionsConfiguration.SelectListOptions[3].SeverityIfSelected);

            var critical = _optionsConfiguration.SelectListOptions[3].SeverityIfSelected == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        /// <summary>
        /// N/A stores a null value, unlike Yes and No, and takes its skip and severity from the N/A
        /// settings.
        /// </summary>
        private void btnNA_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnNA;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(null, _yesNoConfiguration.SeverityOnNA);

            var critical = _yesNoConfiguration.SeverityOnNA == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnNo;
            UpdateChecklistProgress(nextQuestionIndex);
            // Yes/No answers are stored as the strings from bool.ToString(), that is "False" here
            // and "True" for Yes.
            SaveChecklistAnswer(false.ToString(), _yesNoConfiguration.SeverityOnNo);

            var critical = _yesNoConfiguration.SeverityOnNo == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _yesNoConfiguration.SkipAheadOnYes;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(true.ToString(), _yesNoConfiguration.SeverityOnYes);

            var critical = _yesNoConfiguration.SeverityOnYes == ChecklistSeverityFlags.Critical;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, critical);
        }

        /// <summary>
        /// Informational steps record no answer and always continue with critical set to false.
        /// </summary>
        private void btnSubmit_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _informConfiguration.SkipAhead;
            UpdateChecklistProgress(nextQuestionIndex);
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, false);
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            FinishChecklist();
        }

        /// <summary>
        /// Progress is marked complete and saved before the submission is loaded. If authentication
        /// then fails, the progress stays complete while the submission's finish time is not set.
        /// </summary>
        private void FinishChecklist()
        {
            _checklistProgress.IsComplete = true;
            ChecklistProvider.SaveProgress(_checklistProgress);

            try
            {
                var checklistSubmission = ChecklistProvider.LoadSubmissionRequest(_checklist.ChecklistTemplateId);
                checklistSubmission.FinishedDateTimeUtc = DateTime.UtcNow;
                ChecklistProvider.SaveSubmissionRequest(checklistSubmission);
            }
            catch (UserNotAuthenticatedException e)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Saving Checklist", () => { HandleUnauthorizedException(e); });
                return;
            }

            // Without internet access the finished checklist is left stored and the user goes
            // straight back. Otherwise the upload runs, and every callback below ends by returning
            // to the checklist list.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                ReturnToChecklists();
                return;
            }

            SharedUi.UploadPendingChecklists(this, true, UploadPendingChecklists_onError, UploadPendingChecklists_onUploaded, UploadPendingChecklists_onCancelled, true);
        }

        /// <summary>
        /// Log on and log off record "True" and "False" with the configuration's severity for that
        /// answer, but always pass critical as false to the next step.
        /// </summary>
        private void btnLogOn_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _logOnlogOffConfiguration.SkipAheadOnLogOn;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(true.ToString(), _logOnlogOffConfiguration.GetSeverityForAnswer(true));

            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, false);
        }

        private void btnLogOff_Click(object sender, EventArgs e)
        {
            var nextQuestionIndex = _checklistIndex + 1 + _logOnlogOffConfiguration.SkipAheadOnLogOff;
            UpdateChecklistProgress(nextQuestionIndex);
            SaveChecklistAnswer(false.ToString(), _logOnlogOffConfiguration.GetSeverityForAnswer(false));

            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.ChecklistQuestion, false);
        }

        /// <summary>
        /// Upload errors are logged and otherwise ignored; the user is returned to the list as on
        /// success.
        /// </summary>
        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            LogExceptionAndContinue(ex);
            ReturnToChecklists();
        }

        /// <summary>
        /// The success flag is not inspected; a failed or successful upload both return to the
        /// list.
        /// </summary>
        private void UploadPendingChecklists_onUploaded(bool success)
        {
            PlatformUi.HideLoader();
            ReturnToChecklists();
        }

        /// <summary>
        /// Navigation happens only after the user dismisses the dialog, which is shown via
        /// ReturnToChecklists as its callback.
        /// </summary>
        private void UploadPendingChecklists_onCancelled()
        {
            Analytics.TrackEvent("Upload checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(this, "Upload will be attempted at a later stage", "Upload Cancelled", ReturnToChecklists);
        }

        /// <summary>
        /// Reads the shared active index from ChecklistProvider and matches it against the
        /// one-based Sequence, so index 0 selects Sequence 1.
        /// </summary>
        private void ParseChecklistQuestion()
        {
            _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();

            _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);

            if (_checklistQuestion == null)
            {
                PlatformUi.HandleInvalidChecklistQuestion(this);
                return;
            }

            var configurationJson = _checklistQuestion.ConfigurationJson;

            switch (_checklistQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Informational:
                    _informConfiguration = JsonConvert.DeserializeObject<ChecklistInformationalQuestionConfiguration>(configurationJson);
                    break;
                case ChecklistQuestionTypes.YesNo:
                    _yesNoConfiguration = JsonConvert.DeserializeObject<ChecklistYesNoQuestionConfiguration>(configurationJson);
                    break;
                case ChecklistQuestionTypes.SelectList:
                    _optionsConfiguration = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(configurationJson);
                    break;
                case ChecklistQuestionTypes.LogOnOrOff:
                    _logOnlogOffConfiguration = JsonConvert.DeserializeObject<ChecklistLogOnOrOffQuestionConfiguration>(configurationJson);
                    break;
                // These types get no configuration, which leaves every configuration field null
                // and sends SetupUi to its error branch.
                case ChecklistQuestionTypes.Date:
                case ChecklistQuestionTypes.Environmental:
                case ChecklistQuestionTypes.MultipleSelect:
                case ChecklistQuestionTypes.Slider:
                default:
                    break;
            }
        }

        /// <summary>
        /// Keeps the provider's active index and the stored progress record in step. Both are
        /// written before navigation so the next activity reads the new position.
        /// </summary>
        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        /// <summary>
        /// The answer is keyed by template and question id, taken from the question parsed in
        /// OnCreate.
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

        /// <summary>
        /// Finish is called after starting the landing page, so this step is removed from the back
        /// stack.
        /// </summary>
        private void ReturnToChecklists()
        {
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.activity_enter, Resource.Animation.activity_exit, true);
            Finish();
        }
    }
}
