/*
 * Android fragment that shows a finished checklist submission for review, opens photo and
 * signature answers in a web view and, for a submission whose id is -1, offers Reset and Submit
 * buttons. The constructor that takes a parent activity captures the target template, the
 * submission and the active checklist from the checklist provider. Submit marks the stored
 * progress complete, stamps the finish time on the saved submission request and, when online,
 * uploads pending checklists before returning to the landing page. Reset deletes progress, waits
 * up to ten seconds for a device location, then saves fresh progress and a new submission request
 * and moves on to the next stage. Services are resolved lazily from the Unity container.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Path = System.IO.Path;
using Unity;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;
using ChecklistAnswer = DrataNix.Api.Model.ChecklistAnswer;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public partial class ChecklistSubmissionReviewFragment : Fragment
    {
        /// <summary>
        /// Backing fields for the service properties below; each stays null until its property is
        /// first read. _checklistResponse backs ChecklistProvider.
        /// </summary>
        private IPlatformUi? _platformUi;
        private ISharedUi? _sharedUi;
        private IOrganisationProvider? _organisationProvider;
        private IChecklistProvider? _checklistResponse;
        private ILogger _logger;

        private SwipeRefreshLayout? _pulChecklistTemplate;
        private SwipeRefreshLayout? _pulChecklistNoTemplate;
        private TextView? _txtNoChecklistTemplate;
        private ListView? _lstChecklistTemplate;
        private ChecklistQuestionSimple? _selectedQuestion;
        private RelativeLayout? _buttonLayout;
        private MaterialButton? _btnOption1;
        private MaterialButton? _btnOption2;

        /// <summary>
        /// Assigned only in the constructor that takes a parent activity; the parameterless
        /// constructor leaves all three null. _template and _submission drive the item view, while
        /// _checklist supplies the template id used by Submit and Reset.
        /// </summary>
        private readonly ChecklistTemplateWithQuestions? _template;
        private readonly ChecklistSubmission? _submission;
        private readonly ChecklistTemplateWithQuestions? _checklist;
        protected BaseActivity? ParentContext { get; set; }
        /// <summary>
        /// The container is asked only on first access; ??= stores the result so later reads reuse
        /// the same instance.
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ??= Infrastructure.Unity.Container.Resolve<IPlatformUi>();

        public ISharedUi SharedUi => _sharedUi ??= Infrastructure.Unity.Container.Resolve<ISharedUi>();


        public IOrganisationProvider OrganisationProvider =>
            _organisationProvider ??= Infrastructure.Unity.Container.Resolve<IOrganisationProvider>();

        public IChecklistProvider ChecklistProvider =>
            _checklistResponse ??= Infrastructure.Unity.Container.Resolve<IChecklistProvider>();

        public ILogger Logger => _logger ??= Infrastructure.Unity.Container.Resolve<ILogger>();

        /// <summary>
        /// The this() call runs first, so RetainInstance is set before provider state is read into
        /// the readonly fields.
        /// </summary>
        public ChecklistSubmissionReviewFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
            _template = ChecklistProvider.GetTargetChecklistSubmissionTemplate()!;
            _submission = ChecklistProvider.GetTargetChecklistSubmission()!;
            _checklist = ChecklistProvider.GetActiveChecklist()!;
        }

        public ChecklistSubmissionReviewFragment()
        {
            // A retained instance survives recreation of its activity on configuration changes, so
            // the captured template, submission and checklist are kept.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the returned view to the
            // container itself.
            View view = inflater.Inflate(Resource.Layout.fragment_submission_review, container, false);
            _pulChecklistTemplate = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistTemplate);
            _pulChecklistNoTemplate = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistNoTemplate);
            _txtNoChecklistTemplate = view.FindViewById<TextView>(Resource.Id.txtNoChecklistTemplate);
            // The list is looked up inside the template swipe layout, not the root view.
            _lstChecklistTemplate = _pulChecklistTemplate.FindViewById<ListView>(Resource.Id.lstChecklistTemplate);
            _lstChecklistTemplate.ItemClick += lstChecklistTemplate_ItemClick;
            _buttonLayout = view.FindViewById<RelativeLayout>(Resource.Id.buttonLayout);
            _btnOption1 = view.FindViewById<MaterialButton>(Resource.Id.btnOption1);
            _btnOption2 = view.FindViewById<MaterialButton>(Resource.Id.btnOption2);

            // SetupUi runs first because it fills ParentContext when it is missing and wires the
            // buttons. RenderResult(false, true) then shows the no-template layout with its
            // message hidden.
            SetupUi();
            RefreshTemplate(false);
            RenderResult(false, true);

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, including the first one right after OnCreateView, with the
            // refresh flag set.
            RefreshTemplate(true);
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// The optional parameter travels as the "SerializedParameter" extra. The transition is
        /// overridden right after StartActivity so the given animations replace the default ones.
        /// </summary>
        protected void NavigateTo(Type activity, string? parameter = null, int enterAnimation = Resource.Animation.enter_from_right, int exitAnimation = Resource.Animation.exit_to_left)
        {
            Intent intent = new Intent(ParentContext, activity);
            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            Activity!.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        private void SetupUi()
        {
            // Covers the parameterless constructor by using whichever activity is current.
            ParentContext ??= (BaseActivity)CrossCurrentActivity.Current.Activity;

            // Only a submission with id -1 gets the Reset and Submit buttons; otherwise the button
            // layout keeps its layout-file state.
            if (_submission!.ChecklistSubmissionId == -1)
            {
                ConfigureUiForResetSubmit();
            }

            // Both swipe layouts trigger the same refresh, so pulling either one reloads.
            _pulChecklistTemplate!.Refresh += (sender, args) => { RefreshTemplate(true); };
            _pulChecklistNoTemplate!.Refresh += (sender, args) => { RefreshTemplate(true); };
        }

        /// <summary>
        /// refresh picks which swipe layout is visible, and isInitialLoad hides the empty message.
        /// For example, (false, true) hides the list, shows the no-template layout and keeps its
        /// text hidden.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            if (refresh)
            {
                _pulChecklistTemplate!.Visibility = ViewStates.Visible;
                _pulChecklistNoTemplate!.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulChecklistTemplate!.Visibility = ViewStates.Gone;
                _pulChecklistNoTemplate!.Visibility = ViewStates.Visible;
            }

            _txtNoChecklistTemplate!.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        private void lstChecklistTemplate_ItemClick(object? sender, AdapterView.ItemClickEventArgs e)
        {
            // List positions are 0-based while Sequence is taken as 1-based, so tapping position 0
            // selects the question with Sequence 1. Taps on other question types, or on a position
            // with no match, do nothing.
            _selectedQuestion = _template!.ChecklistQuestions.FirstOrDefault(a => a.Sequence == e.Position + 1);
            if (_selectedQuestion == null ||
                (_selectedQuestion.ChecklistQuestionTypeEnum != ChecklistQuestionTypes.Photo &&
                 _selectedQuestion.ChecklistQuestionTypeEnum != ChecklistQuestionTypes.Signature))
            {
                return;
            }

            ChecklistAnswer? answer = _submission!.Answers.FirstOrDefault(a => a.ChecklistQuestionId == _selectedQuestion?.ChecklistQuestionId);
            // Questions with no answer or a blank value open nothing.
            if (answer == null || string.IsNullOrWhiteSpace(answer.Value?.ToString()))
            {
                return;
            }

            string title;
            switch (_selectedQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Photo:
                    title = "Photo";
                    break;
                case ChecklistQuestionTypes.Signature:
                    title = "Signature";
                    break;
                default:
                    title = string.Empty;
                    break;
            }

            // The value is used as is when it contains the app data directory path or "http".
            // Otherwise it is decoded as base64 and written to a local file first.
            string imagePath = answer.Value.ToString();

            if (!imagePath.Contains(FileSystem.AppDataDirectory.ToString()) && !imagePath.Contains("http"))
            {
                imagePath = StoreImageLocallyFromBytes(imagePath);
            }

            // Null means the file write failed and a message was already shown.
            if (imagePath != null)
            {
                PlatformUi.ShowWebView(ParentContext, title, imagePath);
            }
        }

        private string? StoreImageLocallyFromBytes(string base64Image)
        {
            byte[] bytes = Convert.FromBase64String(base64Image);
            ChecklistSubmissionRequest? submitRequest = ChecklistProvider.LoadSubmissionRequest(_template!.ChecklistTemplateId);
            // Template 12, question 5 and a saved request produce temp_12-5-<yyyyMMddHHmmss of its
            // start>.jpg. With no saved request the timestamp is empty, giving temp_12-5-.jpg.
            string fileName = $"temp_{_template.ChecklistTemplateId}-{_selectedQuestion!.ChecklistQuestionId}-{submitRequest?.StartedDateTimeUtc:yyyyMMddHHmmss}.jpg";
            string imagePath = Path.Combine(FileSystem.AppDataDirectory, fileName);

            // An existing file with this name is reused and not rewritten, so repeated taps on the
            // same answer write only once.
            if(!System.IO.File.Exists(imagePath))
            {
                try
                {
                    System.IO.File.WriteAllBytes(imagePath, bytes);
                }
                catch(Exception)
                {
                   PlatformUi.ShowInformation(ParentContext, "Please try again", "Error While Loading Image", null);
                    return null;
                }
            }

            return imagePath;
        }

        private void ConfigureUiForResetSubmit()
        {
            // Option2 becomes Submit and Option1 becomes Reset, with Reset's background tinted in
            // the secondary colour.
            _buttonLayout!.Visibility = ViewStates.Visible;
            _btnOption2!.Text = "Submit";
            _btnOption2.Click += btnSubmit_Click;
            _btnOption1!.Text = "Reset";
            _btnOption1.Click += btnReset_Click;
            _btnOption1.Background = StyleHelper.TintedDrawable(ParentContext, _btnOption1.Background!, Resource.Color.appMautoSecondaryColor);
        }

        /// <summary>
        /// Each step runs only if the one before it succeeded. A failure to mark progress complete
        /// shows a message and stops before the finish time is saved or any upload starts.
        /// </summary>
        private void btnSubmit_Click(object? sender, EventArgs e)
        {
            try
            {
                ChecklistProgress progress = ChecklistProvider.LoadProgress(_checklist!.ChecklistTemplateId);
                progress.IsComplete = true;
                ChecklistProvider.SaveProgress(progress);
            }
            catch (Exception ex)
            {
                if (ex is UserNotAuthenticatedException)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => { ParentContext!.HandleUnauthorizedException(ex); });
                }
                else
                {
                    PlatformUi.ShowInformation(this, "Please try again.", "Error While Resetting Progress", () => { ParentContext!.LogExceptionAndContinue(ex); });
                }

                return;
            }

            try
            {
                // The finish time goes on the request saved when the checklist was started, which
                // Reset also creates.
                ChecklistSubmissionRequest submitRequest = ChecklistProvider.LoadSubmissionRequest(_checklist!.ChecklistTemplateId)!;
                submitRequest.FinishedDateTimeUtc = DateTime.UtcNow;
                ChecklistProvider.SaveSubmissionRequest(submitRequest);
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(ParentContext, "You are not authenticated. Please login.", "Error While Saving Checklist", () => { ParentContext!.HandleUnauthorizedException(ex); });
                return;
            }

            // With no internet access the user returns to the landing page at once and no upload
            // is attempted.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                ReturnToChecklists();
                return;
            }

            // Each callback hides the loader and ends on the landing page. On error the exception
            // is logged first; on cancel the user first dismisses a notice.
            SharedUi.UploadPendingChecklists(ParentContext, true, UploadPendingChecklists_onError, UploadPendingChecklists_onUploaded, UploadPendingChecklists_onCancelled, true);
        }

        private void ReturnToChecklists()
        {
            // Sends the serialized value true as the parameter with fade animations. It then
            // finishes the host activity.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.fade_in_anim, Resource.Animation.fade_out_anim);
            ParentContext!.Finish();
        }

        private void UploadPendingChecklists_onError(Exception? ex)
        {
            PlatformUi.HideLoader();
            ParentContext!.LogExceptionAndContinue(ex);
            ReturnToChecklists();
        }

        private void UploadPendingChecklists_onUploaded(bool success)
        {
            // The success flag is not read, so success and failure both return to the checklist
            // list.
            PlatformUi.HideLoader();
            ReturnToChecklists();
        }

        private void UploadPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckInform: Upload checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Upload Cancelled", ReturnToChecklists);
        }

        /// <summary>
        /// Current progress is deleted first, and the restart runs only if that did not throw.
        /// </summary>
        private void btnReset_Click(object? sender, EventArgs e)
        {
            try
            {
                ChecklistProvider.DeleteCurrentChecklistProgress(_checklist!.ChecklistTemplateId);
            }
            catch (Exception ex)
            {
                if (ex is UserNotAuthenticatedException)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => { ParentContext!.HandleUnauthorizedException(ex); });
                }
                else
                {
                    PlatformUi.ShowInformation(this, "Please try again.", "Error While Resetting Progress", () => { ParentContext!.LogExceptionAndContinue(ex); });
                }

                return;
            }

            RestartChecklist();
        }

        private async void RestartChecklist()
        {
            // The next stage is chosen by priority: document list hints first, then asset
            // selection, then project selection, and otherwise straight to questions.
            ChecklistProvider.DeleteProgress(_checklist!.ChecklistTemplateId);

            ChecklistStages nextStage = ChecklistStages.Question;
            if (ChecklistProvider.GetDocumentsListHintsVisibility())
            {
                nextStage = ChecklistStages.DocumentList;
            }
            else if (_checklist.RequireAssetSelection)
            {
                nextStage = ChecklistStages.AssetSelection;
            }
            else if (_checklist.RequireProjectSelection)
            {
                nextStage = ChecklistStages.ProjectSelection;
            }

            PlatformUi.ShowLoader(ParentContext, "Obtaining Location");

            // This 10000 ms wait races the geolocation request, which has its own ten-second
            // timeout. If the delay wins, the location result is ignored even if it arrives later.
            const int locationTimeout = 10000;
            Task<Location?> locationTask = GetDeviceLocationAsync();
            if (await Task.WhenAny(locationTask, Task.Delay(locationTimeout)) == locationTask)
            {
                PlatformUi.HideLoader();

                // Reading Result does not block here, because WhenAny returned this task, so it
                // has already completed.
                Location? location = locationTask.Result;
                // Null comes back when GetDeviceLocationAsync caught an exception and showed its
                // own message, or when no location was returned. In both cases nothing is saved.
                if (location == null)
                {
                    PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
                    return;
                }

                // Fresh progress starts at question index 0 with the stage chosen above and is not
                // yet complete.
                ChecklistProvider.SaveProgress(new ChecklistProgress
                {
                    ChecklistTemplateId = _checklist.ChecklistTemplateId,
                    ActiveQuestionIndex = 0,
                    NextStage = nextStage,
                    IsComplete = false,
                });

                ChecklistProvider.SetActiveChecklist(_checklist!);
                ChecklistProvider.SetActiveChecklistIndex(0);
                // The new request records the current organisation, the location and a new start
                // time. That start time also forms part of the temp image file names built in
                // StoreImageLocallyFromBytes.
                ChecklistSubmissionRequest submitRequest = new ChecklistSubmissionRequest
                {
                    OrganisationId = OrganisationProvider.GetCurrentOrganisation()!.Id,
                    ChecklistTemplateId = _checklist.ChecklistTemplateId,
                    Longitude = location.Longitude,
                    Latitude = location.Latitude,
                    StartedDateTimeUtc = DateTime.UtcNow,
                };
                ChecklistProvider.SaveSubmissionRequest(submitRequest);
                PlatformUi.LoadNextChecklistQuestion(ParentContext, nextStage, false);
            }
            else
            {
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
            }
        }

        /// <summary>
        /// Requests a medium-accuracy fix with a ten-second timeout. Each failure type shows its
        /// own message, titled with the application label, and the method then returns null instead
        /// of throwing.
        /// </summary>
        private async Task<Location?> GetDeviceLocationAsync()
        {
            try
            {
                return await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
            }
            catch (FeatureNotSupportedException)
            {
                PlatformUi.ShowInformation(ParentContext, "Your device does not support location services required for this feature.", ParentContext!.PackageManager!.GetApplicationLabel(ParentContext.ApplicationInfo!));
            }
            catch (FeatureNotEnabledException)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure you have enabled location services.", ParentContext!.PackageManager!.GetApplicationLabel(ParentContext.ApplicationInfo!));
            }
            catch (PermissionException)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions. Restart the application to prompt the permission request.", ParentContext!.PackageManager!.GetApplicationLabel(ParentContext.ApplicationInfo!));
            }
            catch (Exception)
            {
                // Unable to get location
                PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.", ParentContext!.PackageManager!.GetApplicationLabel(ParentContext.ApplicationInfo!));
            }

            return null;
        }
    }
}
