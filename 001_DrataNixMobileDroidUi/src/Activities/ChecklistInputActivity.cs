/*
 * Shows one text or number checklist question, checks what the user types, and records the answer
 * and progress through ChecklistProvider. OnCreate loads the active checklist and its saved
 * progress. It then picks the question whose Sequence is the active index plus one, reads its
 * configuration into the number or the text field, and wires the UI. Text-change handlers keep
 * _isAnswerValid, the error text and both submit controls in step, while the focus and keyboard
 * handlers decide whether the toolbar submit shows. Submit and skip move the active index forward,
 * save an answer with a severity and ask PlatformUi to load the next question; back steps the
 * index down by one or, on the first question, deletes the progress.
 */
using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChecklistInputActivity : BaseActivity
    {
        private Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtQuestionType;
        private TextView _txtQuestion;
        private TextView _txtToolbarSubmit;
        private EditText _edtInput;
        private MaterialButton _btnSubmit;
        private MaterialButton _btnSkip;
        private TextInputLayout _lytInputLayout;

        /// <summary>
        /// At most one of these is set by ParseChecklistQuestion, chosen by the question type, and
        /// the rest of the class branches on which one is non-null.
        /// </summary>
        private ChecklistTextQuestionConfiguration _textConfiguration;
        private ChecklistNumberQuestionConfiguration _numberConfiguration;
        private ChecklistTemplateWithQuestions _checklist;
        private ChecklistQuestionSimple _checklistQuestion;
        private ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based position of the current question; question Sequence values are one-based, so
        /// index 0 shows the question with Sequence 1.
        /// </summary>
        private int _checklistIndex;

        /// <summary>
        /// Tracks whether this activity last showed the keyboard; the toolbar submit is made
        /// visible only while this is true and the answer is valid or skippable.
        /// </summary>
        private bool _isKeyboardVisible;
        private bool _isAnswerValid;
        /// <summary>
        /// Set only for text questions that allow N/A, where an empty answer may be submitted.
        /// </summary>
        private bool _isSkippable;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            _checklist = ChecklistProvider.GetActiveChecklist();

            // If the user is not authenticated, the layout is never set and the method returns
            // early, so no views or handlers exist; the dialog's callback passes the exception to
            // HandleUnauthorizedException.
            try
            {
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.",
                    "Error While Loading Progress",
                    () => { HandleUnauthorizedException(ex); });
                return;
            }

            SetContentView(Resource.Layout.activity_checklist_input);

            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtQuestionType = FindViewById<TextView>(Resource.Id.txtChecklistQuestionType);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txtChecklistQuestion);
            _txtToolbarSubmit = FindViewById<TextView>(Resource.Id.txtToolbarSubmit);
            _edtInput = FindViewById<EditText>(Resource.Id.edtChecklistInput);
            _btnSubmit = FindViewById<MaterialButton>(Resource.Id.btnChecklistContinue);
            _btnSkip = FindViewById<MaterialButton>(Resource.Id.btnChecklistSkip);
            _lytInputLayout = FindViewById<TextInputLayout>(Resource.Id.textInputLayout);
            
            // ParseChecklistQuestion reports a missing question to PlatformUi itself; SetupUi is
            // skipped because it reads _checklistQuestion.
            ParseChecklistQuestion();
            if (_checklistQuestion == null)
            {
                return;
            }

            SetupUi();
        }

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
        /// Hides the keyboard first so the toolbar submit is cleared. On a later question the
        /// stored index steps back by exactly one and the activity finishes, returning to the
        /// previous screen. On the first question the saved progress is deleted and the user is
        /// sent to the checklist list instead.
        /// </summary>
        public override void OnBackPressed()
        {
            PlatformUi.HideKeyboard(this);
            OnKeyboardHide();
            
            if (_checklistIndex != 0)
            {
                UpdateChecklistProgress(_checklistIndex - 1);
                base.OnBackPressed();
                Finish();
            }
            else
            {
                try { ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId); }
                catch (UserNotAuthenticatedException ex)
                {
                    PlatformUi.ShowInformation(this,
                        "You are not authenticated. Please login.",
                        "Error While Resetting Progress",
                        () => { HandleUnauthorizedException(ex); });
                    return;
                }
                
                ReturnToChecklists();
            }
        }
        
        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_navigate_back_white);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // AdjustNothing keeps the layout from resizing or panning when the keyboard opens.
            Window.SetSoftInputMode(SoftInput.AdjustNothing);

            _txtToolbarTitle.Text = _checklist.Name;
            _txtToolbarTitle.Click += (sender, args) => { OnBackPressed(); };
            _txtToolbarSubmit.Click += btnSubmit_Click;
            _btnSubmit.Click += btnSubmit_Click;
            _btnSkip.Click += btnSkip_Click;
            _txtQuestionType.Text = "Question";
            _txtQuestion.Text = _checklistQuestion.Text;
            _edtInput.FocusChange += edtInput_FocusChanged;
            _edtInput.RequestFocus();
            // Submit starts disabled and the TextChanged validators enable it once the input is
            // valid; text questions that allow N/A enable it just below.
            _btnSubmit.Enabled = false;
            
            // Number questions get a 20-character single-line decimal field that closes the
            // keyboard on Done, and text questions get a 200-character counter. The counter value
            // doubles as the length limit the validators enforce.
            if (_numberConfiguration != null)
            {
                _lytInputLayout.CounterMaxLength = 20;
                _edtInput.SetSingleLine(true);
                _edtInput.SetMaxLines(1);
                _edtInput.SetRawInputType(InputTypes.ClassNumber | InputTypes.NumberFlagDecimal);
                _edtInput.TextChanged += edtInput_NumberChanged;
                _edtInput.EditorAction += edtInput_EditorAction;
            }
            else if (_textConfiguration != null)
            {
                _lytInputLayout.CounterMaxLength = 200;
                _edtInput.TextChanged += edtInput_TextChanged;
            }
            
            // For number questions that allow N/A, a separate skip button records an empty answer;
            // text questions that allow N/A accept an empty submit directly instead.
            if (_numberConfiguration != null && _numberConfiguration.AllowNA)
            {
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
                _btnSkip.Visibility = ViewStates.Visible;
            }
            else if (_textConfiguration != null && _textConfiguration.AllowNA)
            {
                _isSkippable = true;
                _btnSubmit.Enabled = true;
                _btnSkip.Visibility = ViewStates.Gone;
                _txtToolbarSubmit.Visibility = ViewStates.Visible;
            }
            else
            {
                _btnSkip.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// On Done, whitespace-only input is cleared, which raises TextChanged and runs validation
        /// again; any other action is left unhandled so default handling applies.
        /// </summary>
        private void edtInput_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Done)
            {
                if (string.IsNullOrWhiteSpace(_edtInput.Text))
                {
                    _edtInput.Text = string.Empty;
                }

                PlatformUi.HideKeyboard(this);
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// The toolbar submit is tied to the keyboard being up, so hiding the keyboard hides it
        /// too.
        /// </summary>
        private void OnKeyboardHide()
        {
            _isKeyboardVisible = false;
            _txtToolbarSubmit.Visibility = ViewStates.Gone;
        }

        private void OnKeyboardShow()
        {
            _isKeyboardVisible = true;
            
            if (_isAnswerValid || _isSkippable)
            {
                _txtToolbarSubmit.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Gaining focus opens the keyboard through ShowInputKeyboard, which also marks it visible;
        /// losing focus hides the toolbar submit.
        /// </summary>
        private void edtInput_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowInputKeyboard();
            }
            else
            {
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
                _isKeyboardVisible = false;
            }
        }

        /// <summary>
        /// Spaces are stripped and commas turned into dots before parsing with en-GB rules, so
        /// "12,5" becomes "12.5" and parses as 12.5, while "abc" fails. A parsed value is then
        /// checked against the configured MinValue and MaxValue and against the 20-character
        /// counter limit. With a maximum of 10, "11" shows "Number outside allowed range". Each
        /// failure shows an error, disables submit and hides the toolbar submit.
        /// </summary>
        private void edtInput_NumberChanged(object sender, EventArgs e)
        {
            var isValid = decimal.TryParse(_edtInput.Text.Replace(" ", string.Empty).Replace(",", "."), NumberStyles.Number, 
                new CultureInfo("en-GB"), out var answer);
            
            if (!isValid)
            {
                _lytInputLayout.Error = "Invalid number";
                _btnSubmit.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
            }
            else if (!_isSkippable && (_numberConfiguration.MinValue.HasValue && answer < (decimal)_numberConfiguration.MinValue.Value)
                || (_numberConfiguration.MaxValue.HasValue && answer > (decimal)_numberConfiguration.MaxValue.Value))
            {
                _lytInputLayout.Error = "Number outside allowed range";
                _btnSubmit.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
            }
            else if (_edtInput.Text.Length > _lytInputLayout.CounterMaxLength)
            {
                _lytInputLayout.Error = "Character limit exceeded";
                _btnSubmit.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
            }
            else
            {
                _lytInputLayout.Error = string.Empty;
                _btnSubmit.Enabled = true;
                _isAnswerValid = true;
                
                if (_isKeyboardVisible)
                {
                    _txtToolbarSubmit.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// An empty or whitespace answer is refused only when N/A is not allowed, while text longer
        /// than the 200-character counter is refused in every case.
        /// </summary>
        private void edtInput_TextChanged(object sender, EventArgs e)
        {
            if (!_textConfiguration.AllowNA && string.IsNullOrWhiteSpace(_edtInput.Text))
            {
                _lytInputLayout.Error = "Please enter an answer";
                _btnSubmit.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
            }
            else if (_edtInput.Text.Length > _lytInputLayout.CounterMaxLength)
            {
                _lytInputLayout.Error = "Character limit exceeded";
                _btnSubmit.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
            }
            else
            {
                _lytInputLayout.Error = string.Empty;
                _btnSubmit.Enabled = true;
                _isAnswerValid = true;
                
                if (_isKeyboardVisible)
                {
                    _txtToolbarSubmit.Visibility = ViewStates.Visible;
                }
            }
        }
        
        /// <summary>
        /// The index is advanced and saved before the answer is stored. For text, a non-blank
        /// answer takes SeverityIfAnswered, and only that path can flag a critical failure; a blank
        /// one is saved as null with the severity the configuration gives for no answer. For
        /// numbers the input is parsed again the same way as in validation and saved as a decimal
        /// string formatted with en-GB rules; if parsing fails, no answer is saved. The
        /// critical-failure flag is passed to PlatformUi when the next question is loaded.
        /// </summary>
        private void btnSubmit_Click(object sender, EventArgs e)
        {
            UpdateChecklistProgress(CalculateNextQuestionIndex());
            bool hasCriticalFailure = false;

            if (_textConfiguration != null)
            {
                var isAnswered = !string.IsNullOrWhiteSpace(_edtInput.Text);
                var textSeverity = isAnswered
                    ? _textConfiguration.SeverityIfAnswered
                    : _textConfiguration.GetSeverityForAnswer(null);
                SaveChecklistAnswer(isAnswered ? _edtInput.Text : null, textSeverity);
                hasCriticalFailure = isAnswered && textSeverity == ChecklistSeverityFlags.CriticalFailure;
            }
            else if (_numberConfiguration != null 
                     && decimal.TryParse(_edtInput.Text.Replace(" ", string.Empty).Replace(",", "."), NumberStyles.Number, 
                         new CultureInfo("en-GB"), out var answer))
            {
                var severity = _numberConfiguration.GetSeverityForAnswer((double)answer);
                hasCriticalFailure = severity == ChecklistSeverityFlags.CriticalFailure;
                
                SaveChecklistAnswer(answer.ToString(new CultureInfo("en-GB")), severity);
            }
            
            PlatformUi.HideKeyboard(this);
            _txtToolbarSubmit.Visibility = ViewStates.Gone;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Input, hasCriticalFailure);
        }

        /// <summary>
        /// Records a null answer with the severity the configuration gives for no answer, trying
        /// the number configuration first; a skip never reports a critical failure.
        /// </summary>
        private void btnSkip_Click(object sender, EventArgs e)
        {
            UpdateChecklistProgress(CalculateNextQuestionIndex());

            var severity = _numberConfiguration?.GetSeverityForAnswer(null) 
                           ?? _textConfiguration.GetSeverityForAnswer(null);
            SaveChecklistAnswer(null, severity);
            PlatformUi.HideKeyboard(this);
            _txtToolbarSubmit.Visibility = ViewStates.Gone;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Input, false);
        }

        /// <summary>
        /// Moves past the current question plus the configuration's SkipAhead. For example, index 2
        /// with SkipAhead 3 gives 6, which ParseChecklistQuestion later matches to the question
        /// with Sequence 7.
        /// </summary>
        private int CalculateNextQuestionIndex()
        {
            var nextQuestionIndex = _checklistIndex + 1;
            if (_textConfiguration != null)
            {
                nextQuestionIndex += _textConfiguration.SkipAhead;
            }
            else if (_numberConfiguration != null)
            {
                nextQuestionIndex += _numberConfiguration.SkipAhead;
            }

            return nextQuestionIndex;
        }
        
        private void ParseChecklistQuestion()
        {
            _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();
            // Because Sequence is one-based, the question matching the index plus one is chosen;
            // FirstOrDefault takes the first if several share a sequence and gives null if none
            // does.
            _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);

            if (_checklistQuestion == null)
            {
                PlatformUi.HandleInvalidChecklistQuestion(this);
                return;
            }

            var json = _checklistQuestion.ConfigurationJson;
            // Question types other than Number and Text leave both configuration fields null, so
            // SetupUi wires no validator for them.
            switch (_checklistQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Number:
                    _numberConfiguration = JsonConvert.DeserializeObject<ChecklistNumberQuestionConfiguration>(json);
                    break;
                case ChecklistQuestionTypes.Text:
                    _textConfiguration = JsonConvert.DeserializeObject<ChecklistTextQuestionConfiguration>(json);
                    break;
            }
        }
        
        /// <summary>
        /// Keeps the provider's active index and the persisted progress record in step;
        /// ParseChecklistQuestion reads the active index back to pick the question to show.
        /// </summary>
        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        /// <summary>
        /// Value is null for skipped or blank answers, and the severity is stored alongside it.
        /// </summary>
        private void SaveChecklistAnswer(string answer, ChecklistSeverityFlags severity)
        {
            var result = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };
            
            ChecklistProvider.SaveAnswer(result);
        }

        /// <summary>
        /// Finish removes this activity once navigation to the landing page has been started.
        /// </summary>
        private void ReturnToChecklists()
        {
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true),
                Resource.Animation.no_animation, Resource.Animation.right_to_left, true);
            Finish();
        }
        
        /// <summary>
        /// ShowSoftInput is followed by a forced toggle to bring up the keyboard; the service
        /// lookup may return null, so both calls are null-conditional.
        /// </summary>
        private void ShowInputKeyboard()
        {
            var inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
            inputMethodManager?.ShowSoftInput(_edtInput, ShowFlags.Implicit);
            inputMethodManager?.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.NotAlways);
            OnKeyboardShow();
        }
    }
}
