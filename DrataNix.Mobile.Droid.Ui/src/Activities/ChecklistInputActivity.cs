/*
 * Shows one checklist question and collects a number or a text answer for it. OnCreate loads the
 * active checklist and its saved progress, finds the question whose Sequence is one past the
 * active index, and deserializes that question's configuration before SetupUi wires the controls.
 * Each edit runs a validation handler that sets _isAnswerValid and enables or disables submit.
 * Submit or skip moves the stored index forward, saves an answer with a severity, and asks
 * PlatformUi for the next question. A global layout listener estimates the keyboard height and
 * animates the question text's maximum height between a condensed and an expanded value.
 */
using System;
using System.Globalization;
using System.Linq;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// The activity runs in portrait only and uses the telematics theme.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistInputActivity : BaseActivity
    {
        private AndroidX.AppCompat.Widget.Toolbar? _toolbar;
        private TextView? _txtToolbarTitle;
        private TextView? _txtQuestionType, _txtQuestion, _txtToolbarSubmit;
        private EditText? _edtInput;
        private MaterialButton? _btnSubmit, _btnSkip;
        private TextInputLayout? _lytInputLayout;
        private RelativeLayout? _rootLayout, _documentIconLayout;

        /// <summary>
        /// ParseChecklistQuestion sets at most one of these two, according to the question type;
        /// for any other type both stay null, and SetupUi attaches no validation handler.
        /// </summary>
        private ChecklistTextQuestionConfiguration? _textConfiguration;
        private ChecklistNumberQuestionConfiguration? _numberConfiguration;
        private ChecklistTemplateWithQuestions? _checklist;
        private ChecklistQuestionSimple? _checklistQuestion;
        private ChecklistProgress? _checklistProgress;

        /// <summary>
        /// _checklistIndex is zero-based while question Sequence is one-based; the keyboard heights
        /// and _screenHeight are in pixels.
        /// </summary>
        private int _checklistIndex, _descriptionTextViewMaxCondensedHeight, _descriptionTextViewMaxExpandedHeight, _prevKeyboardHeight, _savedKeyboardHeight, _screenHeight;
        /// <summary>
        /// _isSkippable is set only for text questions that allow N/A, never for number questions.
        /// </summary>
        private bool _isKeyboardVisible, _isAnswerValid, _isSkippable;
        /// <summary>
        /// A gap below the visible window frame larger than this many pixels is treated as an open
        /// keyboard.
        /// </summary>
        private int _keyboardHiddenThreshold = 200;

        protected override void OnCreate(Bundle? bundle)
        {
            // The content view must be set before any FindViewById call below.
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.checklist_input);

            // Load the checklist and progress
            _checklist = ChecklistProvider.GetActiveChecklist();
            try
            {
                // Loading progress can throw UserNotAuthenticatedException; the progress object is
                // needed later by UpdateChecklistProgress.
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () =>
                {
                    // Handle the unauthorized exception explicitly here
                    HandleUnauthorizedException(ex);
                });
                // Returning here leaves every view field null and attaches no handlers; the dialog
                // callback deals with the session.
                return; // Stop further execution if unauthorized
            }

            // Get reference to the Ui elements
            _toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtQuestionType = FindViewById<TextView>(Resource.Id.txtQuestionType);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txtQuestion);
            _txtToolbarSubmit = FindViewById<TextView>(Resource.Id.txtToolbarSubmit);
            _edtInput = FindViewById<EditText>(Resource.Id.edtInput);
            _btnSubmit = FindViewById<MaterialButton>(Resource.Id.btnSubmit);
            _btnSkip = FindViewById<MaterialButton>(Resource.Id.btnSkip);
            _lytInputLayout = FindViewById<TextInputLayout>(Resource.Id.lytInputLayout);
            _rootLayout = FindViewById<RelativeLayout>(Resource.Id.root_layout);
            _documentIconLayout = FindViewById<RelativeLayout>(Resource.Id.document_icon_relative_layout);

            // This must run before SetupUi, which reads the number and text configurations it
            // fills in.
            ParseChecklistQuestion();
            if (_checklistQuestion is null)
            {
                // PlatformUi.HandleInvalidChecklistQuestion has already been called in this case,
                // so SetupUi is skipped and no listeners are attached.
                return;
            }

            // Set up the Ui
            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's home arrow goes through the same back logic as the system back button.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// On a later question the stored index steps back by one, for example from 3 to 2, and
        /// this activity finishes; on the first question the template's progress is deleted and the
        /// landing page is opened instead.
        /// </summary>
        public override void OnBackPressed()
        {
            // Resetting keyboard state first hides the toolbar submit text before leaving.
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
                try
                {
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException ex)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () =>
                    {
                        // Handle the unauthorized exception explicitly here
                        HandleUnauthorizedException(ex);
                    });
                    return; // Stop further execution if unauthorized
                }

                ReturnToChecklists();
            }
        }

        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            // SupportActionBar is non-null here because SetSupportActionBar has just been called
            // with the toolbar.
            SupportActionBar!.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_back_azx, Resource.Attribute.TelematicsColorPrimaryMediumEmphasis));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            // AdjustResize lets the window shrink when the keyboard opens, which is what the
            // visible-frame measurement in IsSoftKeyboardVisible relies on.
            Window!.SetSoftInputMode(SoftInput.AdjustResize);

            _screenHeight = Resources!.DisplayMetrics!.HeightPixels;

            _txtToolbarTitle!.Text = _checklist!.Name;
            // Tapping the title behaves like back.
            _txtToolbarTitle!.Click += (sender, args) => OnBackPressed();

            // The toolbar submit text shares the submit button's handler.
            _txtToolbarSubmit!.Click += btnSubmit_Click;

            // Files
            if (_checklist?.ChecklistFiles?.Count > 0)
            {
                _documentIconLayout!.Visibility = ViewStates.Visible;
                _documentIconLayout!.Click += btnDocumentList_Click;
            }
            else
            {
                _documentIconLayout!.Visibility = ViewStates.Gone;
            }

            _btnSubmit!.Click += btnSubmit_Click;

            _btnSkip!.Click += btnSkip_Click;

            _txtQuestionType!.Text = "Question";
            _txtQuestion!.Text = _checklistQuestion!.Text;
            _txtQuestion!.MovementMethod = new ScrollingMovementMethod();

            // Starting heights before any layout pass. For a height of 1920 this gives condensed
            // 307 and expanded 768; for 1200 it gives condensed 80 and expanded 360. The layout
            // listener overwrites both.
            _descriptionTextViewMaxCondensedHeight = _screenHeight < 1280 ? (int)(_screenHeight * 0.067) : (int)(_screenHeight * 0.16);
            _descriptionTextViewMaxExpandedHeight = _screenHeight < 1280 ? (int)(_screenHeight * 0.3) : (int)(_screenHeight * 0.4);

            // Caps the input box height, for example 288 pixels on a 1920-pixel screen or 162 on a
            // 1200-pixel screen.
            var maxEdtTextViewHeight = _screenHeight < 1280 ? _screenHeight * 0.13500 : _screenHeight * 0.150;
            _edtInput!.SetMaxHeight((int)maxEdtTextViewHeight);

            _edtInput.FocusChange += edtInput_FocusChanged;
            // The focus handler is attached first, so this request can open the keyboard through
            // ShowInputKeyboard.
            _edtInput.RequestFocus();

            // Disable the submit button as the input is empty initially
            _btnSubmit!.Enabled = false;

            if (_numberConfiguration is not null)
            {
                // Number questions get a 20-character counter, one line and a decimal number
                // keypad whose Done key is handled by edtInput_EditorAction.
                _lytInputLayout!.CounterMaxLength = 20;
                _edtInput.SetSingleLine(true);
                _edtInput.SetMaxLines(1);
                _edtInput.SetRawInputType(InputTypes.ClassNumber | InputTypes.NumberFlagDecimal);
                _edtInput.TextChanged += edtInput_NumberChanged;
                _edtInput.EditorAction += edtInput_EditorAction;
            }
            else if (_textConfiguration is not null)
            {
                // Text questions get a 200-character counter and the text validator.
                _lytInputLayout!.CounterMaxLength = 200;
                _edtInput.TextChanged += edtInput_TextChanged;
            }

            // Number questions allowing N/A show the skip button and hide the toolbar submit text.
            if (_numberConfiguration is not null && _numberConfiguration.AllowNA)
            {
                _txtToolbarSubmit.Visibility = ViewStates.Gone;
                _btnSkip.Visibility = ViewStates.Visible;
            }
            else if (_textConfiguration is not null && _textConfiguration.AllowNA)
            {
                // A text question allowing N/A can be submitted empty, so submit starts enabled
                // and the toolbar submit can show.
                _isSkippable = true;
                _btnSubmit.Enabled = true;
                _btnSkip.Visibility = ViewStates.Gone;
                _txtToolbarSubmit.Visibility = ViewStates.Visible;
            }
            else
            {
                _btnSkip.Visibility = ViewStates.Gone;
            }

            // Runs on every layout pass. Example: with the screen at 1920, toolbar 150, question
            // type 50, input max 288, saved keyboard 800 and button 100, condensed is
            // 1920-150-50-288-800-210 = 422 and expanded is 1920-150-50-288-200-210 = 1022.
            _rootLayout!.ViewTreeObserver!.GlobalLayout += (sender, e) =>
            {
                var isSoftKeyboardVisible = IsSoftKeyboardVisible(out var actualKeyboardHeight);
                var keyboardHideStateChanged = _prevKeyboardHeight > _keyboardHiddenThreshold && actualKeyboardHeight < _keyboardHiddenThreshold;
                var keyboardShowStateChanged = _prevKeyboardHeight < _keyboardHiddenThreshold && actualKeyboardHeight > _keyboardHiddenThreshold;

                if (actualKeyboardHeight > _keyboardHiddenThreshold)
                {
                    // The last real keyboard height is kept after the keyboard closes, so the
                    // condensed height still accounts for it.
                    _savedKeyboardHeight = actualKeyboardHeight;
                }
                // We add/subtract 0.1 x submitButton height because the the button returns to its default location but not fully after the keyboard is hidden.
                _descriptionTextViewMaxCondensedHeight = (int)(_screenHeight - _toolbar.Height - _txtQuestionType.Height - _edtInput.MaxHeight - _savedKeyboardHeight - 2.1 * _btnSubmit.Height);
                _descriptionTextViewMaxExpandedHeight = (int)(_screenHeight - _toolbar.Height - _txtQuestionType.Height - _edtInput.MaxHeight - 2 * _btnSubmit.Height - 2.1 * _btnSubmit.Height);

                // _prevKeyboardHeight changes only when the threshold is crossed, so repeated
                // passes in the same state do not restart the animation; a hide crossing expands
                // the text and a show crossing condenses it.
                if (keyboardShowStateChanged || keyboardHideStateChanged)
                {
                    _prevKeyboardHeight = actualKeyboardHeight;
                    ToggleQuestionDetails(keyboardHideStateChanged);
                }
            };
        }

        private void edtInput_EditorAction(object? sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Done)
            {
                // Whitespace-only text is cleared, which raises TextChanged again; the empty text
                // then fails the number parse and submit stays disabled.
                if (string.IsNullOrWhiteSpace(_edtInput!.Text))
                {
                    _edtInput.Text = string.Empty;
                }

                PlatformUi.HideKeyboard(this);
                e.Handled = true;
            }
            else
            {
                // Actions other than Done are left to the default handling.
                e.Handled = false;
            }
        }

        private void OnKeyboardHide()
        {
            _isKeyboardVisible = false;
            // The toolbar submit text is shown only while the keyboard is open.
            _txtToolbarSubmit!.Visibility = ViewStates.Gone;
        }

        private void OnKeyboardShow()
        {
            _isKeyboardVisible = true;

            // The toolbar submit text appears only for a valid answer or a text question that
            // allows N/A.
            if (_isAnswerValid || _isSkippable)
            {
                _txtToolbarSubmit!.Visibility = ViewStates.Visible;
            }
        }

        private void edtInput_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowInputKeyboard();
            }
            else
            {
                // Losing focus hides the toolbar submit text and clears the keyboard flag without
                // hiding the keyboard itself.
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                _isKeyboardVisible = false;
            }
        }

        /// <summary>
        /// Checks run in order (parse, range, length); the first failure shows its error, disables
        /// both submit paths and stops. Example: "1 234,5" becomes "1234.5" and parses to 1234.5,
        /// while "1.234,5" becomes "1.234.5" and fails.
        /// </summary>
        private void edtInput_NumberChanged(object? sender, EventArgs e)
        {
            // Always parse in en-GB format (to handle both . and ,)
            if (!decimal.TryParse(_edtInput!.Text!.Replace(" ", string.Empty).Replace(",", "."), NumberStyles.Number, new CultureInfo("en-GB"), out var value))
            {
                _lytInputLayout!.Error = "Invalid number";
                _btnSubmit!.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                return;
            }

            // _isSkippable is false for number questions, so both MinValue and MaxValue apply here
            // when present; with a minimum of 0 and a maximum of 100, an entry of 150 is rejected.
            if ((!_isSkippable && (_numberConfiguration!.MinValue.HasValue && value < (decimal)_numberConfiguration.MinValue.Value) || (_numberConfiguration.MaxValue.HasValue && value > (decimal)_numberConfiguration.MaxValue.Value)))
            {
                _lytInputLayout!.Error = "Number outside allowed range";
                _btnSubmit!.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                return;
            }

            // The length limit is the 20-character counter set in SetupUi.
            if (_edtInput!.Text!.Length > _lytInputLayout!.CounterMaxLength)
            {
                _lytInputLayout.Error = "Character limit exceeded";
                _btnSubmit!.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                return;
            }

            // An empty string clears the error shown under the input.
            _lytInputLayout.Error = string.Empty;
            _btnSubmit!.Enabled = true;
            _isAnswerValid = true;

            if (_isKeyboardVisible)
            {
                _txtToolbarSubmit!.Visibility = ViewStates.Visible;
            }
        }

        private void edtInput_TextChanged(object? sender, EventArgs e)
        {
            // Blank text is rejected only when N/A is not allowed; with N/A allowed it passes and
            // enables submit.
            if (_textConfiguration!.AllowNA is false && string.IsNullOrWhiteSpace(_edtInput!.Text))
            {
                _lytInputLayout!.Error = "Please enter an answer";
                _btnSubmit!.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                return;
            }

            // The length limit is the 200-character counter set in SetupUi.
            if (_edtInput!.Text!.Length > _lytInputLayout!.CounterMaxLength)
            {
                _lytInputLayout.Error = "Character limit exceeded";
                _btnSubmit!.Enabled = false;
                _isAnswerValid = false;
                _txtToolbarSubmit!.Visibility = ViewStates.Gone;
                return;
            }

            _lytInputLayout.Error = string.Empty;
            _btnSubmit!.Enabled = true;
            _isAnswerValid = true;

            if (_isKeyboardVisible)
            {
                _txtToolbarSubmit!.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Progress is saved before the answer. Blank text is stored as null. A number that fails
        /// to parse saves no answer but still moves on. A Critical severity asks
        /// LoadNextChecklistQuestion to skip the next question.
        /// </summary>
        private void btnSubmit_Click(object? sender, EventArgs e)
        {
            UpdateChecklistProgress(CalculateNextQuestionIndex());

            var skipNextQuestion = false;

            if (_textConfiguration is not null)
            {
                var textSeverity = _textConfiguration.GetSeverityForAnswer(_edtInput!.Text);
                SaveChecklistAnswer(string.IsNullOrWhiteSpace(_edtInput.Text) ? null : _edtInput.Text, textSeverity);
                skipNextQuestion = textSeverity == ChecklistSeverityFlags.Critical;
            }
            else
            {
                // Always parse in en-GB format (to handle both . and ,)
                if (_numberConfiguration is not null && decimal.TryParse(_edtInput!.Text!.Replace(" ", string.Empty).Replace(",", "."), NumberStyles.Number, new CultureInfo("en-GB"), out var value))
                {
                    var severity = _numberConfiguration.GetSeverityForAnswer((double)value);
                    skipNextQuestion = severity == ChecklistSeverityFlags.Critical;
                    // The saved number uses the en-GB decimal point, and decimal keeps the typed
                    // scale, so "12,50" is stored as "12.50".
                    SaveChecklistAnswer(value.ToString(new CultureInfo("en-GB")), severity);
                }
            }

            PlatformUi.HideKeyboard(this);
            _txtToolbarSubmit!.Visibility = ViewStates.Gone;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, skipNextQuestion);
        }

        /// <summary>
        /// Skipping stores a null answer with whatever severity the configuration gives for no
        /// answer, and never requests a skip of the next question.
        /// </summary>
        private void btnSkip_Click(object? sender, EventArgs e)
        {
            UpdateChecklistProgress(CalculateNextQuestionIndex());

            // The number configuration is used when present; otherwise the text configuration is
            // expected to be set.
            var severity = _numberConfiguration?.GetSeverityForAnswer(null) ?? _textConfiguration!.GetSeverityForAnswer(null);
            SaveChecklistAnswer(null, severity);
            PlatformUi.HideKeyboard(this);
            _txtToolbarSubmit!.Visibility = ViewStates.Gone;
            PlatformUi.LoadNextChecklistQuestion(this, ChecklistStages.Question, false);
        }

        private void btnDocumentList_Click(object? sender, EventArgs e)
        {
            PlatformUi.HideKeyboard(this);
            // Opening the document list turns off the document-list hints in the provider.
            ChecklistProvider.SetDocumentsListHintsVisibility(false);
            Logger.LogEvent("ChecklistInputActivity: Navigate to checklist document list");
            NavigateTo(typeof(ChecklistDocumentListActivity), null, Resource.Animation.slide_in_right, Resource.Animation.slide_left_out, false);
        }

        /// <summary>
        /// Calculates the next question index when skipping ahead
        /// </summary>
        /// <returns></returns>
        private int CalculateNextQuestionIndex()
        {
            var currentIndex = _checklistIndex + 1;
            if (_textConfiguration is not null)
            {
                currentIndex += _textConfiguration.SkipAhead;
            }
            else if (_numberConfiguration is not null)
            {
                currentIndex += _numberConfiguration.SkipAhead;
            }
            return currentIndex;
        }

        private void ParseChecklistQuestion()
        {
            _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();
            // A stored index of 0 selects the question with Sequence 1.
            _checklistQuestion = _checklist!.ChecklistQuestions!.FirstOrDefault(
                q => q.Sequence == _checklistIndex + 1);

            if (_checklistQuestion is null)
            {
                PlatformUi.HandleInvalidChecklistQuestion(this);
                return;
            }

            var conf = _checklistQuestion.ConfigurationJson;
            // Only Number and Text types load a configuration; other types leave both fields null.
            switch (_checklistQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Number:
                    _numberConfiguration =
                        JsonConvert.DeserializeObject<ChecklistNumberQuestionConfiguration>(conf);
                    break;
                case ChecklistQuestionTypes.Text:
                    _textConfiguration =
                        JsonConvert.DeserializeObject<ChecklistTextQuestionConfiguration>(conf);
                    break;
            }
        }

        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            // The provider's active index and the progress object get the same value before the
            // progress is saved.
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            _checklistProgress!.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        private void SaveChecklistAnswer(string? answer, ChecklistSeverityFlags severity)
        {
            // The answer is keyed by template and question ids, so it is tied to the question
            // shown here.
            var checklistAnswer = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist!.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion!.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };

            ChecklistProvider.SaveAnswer(checklistAnswer);
        }

        private void ReturnToChecklists()
        {
            // The serialized true is passed as the navigation parameter, and Finish then closes
            // this screen.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.slide_in_left, Resource.Animation.slide_right_out, true);
            Finish();
        }

        private void ShowInputKeyboard()
        {
            var inputMethodManager = (InputMethodManager?)GetSystemService(InputMethodService);
            inputMethodManager?.ShowSoftInput(_edtInput, ShowFlags.Forced);
            // OnKeyboardShow runs next, which may also show the toolbar submit text for an answer
            // that is already valid.
            inputMethodManager?.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
            OnKeyboardShow();
            _isKeyboardVisible = true;
        }

        /// <summary>
        /// The keyboard height is the root view's height minus the bottom of the visible window
        /// frame. For example, a root of 1920 with a frame bottom of 1120 gives 800, which is above
        /// the 200 threshold.
        /// </summary>
        private bool IsSoftKeyboardVisible(out int actualKeyboardHeight)
        {
            Android.Graphics.Rect r = new Android.Graphics.Rect();

            _rootLayout!.GetWindowVisibleDisplayFrame(r);
            actualKeyboardHeight = _rootLayout.RootView!.Height - r.Bottom;

            return actualKeyboardHeight > _keyboardHiddenThreshold;
        }

        private void ToggleQuestionDetails(bool expandTextView)
        {
            // The skip button may show only when the question's configuration allows N/A; with no
            // configuration it stays hidden.
            var showNABtn = _numberConfiguration?.AllowNA ?? _textConfiguration?.AllowNA ?? false;
            // When expanding, the height animates from condensed to expanded and the buttons stay
            // visible; when condensing it runs the other way and hides them, leaving the toolbar
            // submit text as the submit path while the keyboard is open.
            var animator = expandTextView ? ValueAnimator.OfInt(_descriptionTextViewMaxCondensedHeight, _descriptionTextViewMaxExpandedHeight) : ValueAnimator.OfInt(_descriptionTextViewMaxExpandedHeight, _descriptionTextViewMaxCondensedHeight);
            animator.Update += (send, e) =>
            {
                _btnSkip!.Visibility = expandTextView && showNABtn ? ViewStates.Visible : ViewStates.Gone;
                _btnSubmit!.Visibility = expandTextView ? ViewStates.Visible : ViewStates.Gone;
                // Each animation frame applies the current height as the question's maximum and
                // requests a new layout, over 200 ms in total.
                _txtQuestion!.SetMaxHeight((int)e.Animation!.AnimatedValue!);
                _txtQuestion.RequestLayout();
            };
            animator.SetDuration(200);
            animator.Start();
        }
    }
}
