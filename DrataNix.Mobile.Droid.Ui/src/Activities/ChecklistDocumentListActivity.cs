/*
 * Lists the documents attached to the checklist that is active in the checklist provider and lets
 * the user open them. OnCreate resolves the checklist provider and shared UI from the Unity
 * container and then calls SetupUi, which binds the views, sets up the toolbar, shows the title
 * and the hint layouts, and fills the list through ChecklistDocumentsListAdapter. Tapping a
 * document builds its local path under the app data directory and checks the local file against
 * the expected size. A PDF then opens in an external viewer, and a JPG or PNG opens in a web view.
 * When hints are on, a "Resume Checklist" button saves the next checklist stage into the saved
 * progress and loads that stage.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Button;
using System;
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChecklistDocumentListActivity : BaseActivity
    {
        #region Private Variables

        private IChecklistProvider _checklistProvider;
        private ISharedUi _sharedUi;

        //Private Properties
        private ChecklistTemplateWithQuestions _checklist;

        //Private Ui
        private TextView _txtTitle;
        private TextView _txtAdditionalInfo;
        private RelativeLayout _additionalInfoLayout;
        private RelativeLayout _nextButtonLayout;
        private ListView _lstChecklistDocuments;
        private MaterialButton _btnNext;
        private Toolbar _toolbar;

        #endregion

        #region Protected Methods

        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            // Sets up Xamarin.Essentials for this activity; the item click handler later reads
            // FileSystem.AppDataDirectory.
            Xamarin.Essentials.Platform.Init(this, bundle);
            SetContentView(Resource.Layout.ChecklistDocumentList);

            // Both services are resolved before SetupUi, which uses _checklistProvider at once and
            // _sharedUi in the item click handler.
            _checklistProvider = Ui.Infrastructure.Unity.Container.Resolve<IChecklistProvider>();
            _sharedUi = Ui.Infrastructure.Unity.Container.Resolve<ISharedUi>();

            SetupUi();
        }

        #endregion

        #region Event Methods

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow is treated as back, and returning true stops further handling of the
            // item.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Private Methods

        private void SetupUi()
        {
            //Hide keyboard
            PlatformUi.HideKeyboard(this);

            _txtTitle = FindViewById<TextView>(Resource.Id.txt_title);
            _txtAdditionalInfo = FindViewById<TextView>(Resource.Id.txt_additional_info);
            _additionalInfoLayout = FindViewById<RelativeLayout>(Resource.Id.rlContainerAdditionalInfo);
            _nextButtonLayout = FindViewById<RelativeLayout>(Resource.Id.rlNextButtonLayout);
            _lstChecklistDocuments = FindViewById<ListView>(Resource.Id.lstChecklistDocuments);
            _btnNext = FindViewById<MaterialButton>(Resource.Id.btnNext);
            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar_top);

            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_action_navigation_arrow_back_24dp, Resource.Color.colorWhite));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            //Get the active checklist chosen by the user to enable edit
            _checklist = _checklistProvider.GetActiveChecklist();
            _txtTitle.Text = $"Documents - {_checklist.Name}";
            _btnNext.Text = "Resume Checklist";

            // One flag controls both the hint text layout and the next button layout. The click
            // handler is attached only when the flag is on, so with hints off the hidden button
            // has no handler.
            var checklistHintsEnabled = ChecklistProvider.GetDocumentsListHintsVisibility();
            _additionalInfoLayout.Visibility = checklistHintsEnabled ? ViewStates.Visible : ViewStates.Gone;
            _nextButtonLayout.Visibility = checklistHintsEnabled ? ViewStates.Visible : ViewStates.Gone;
            _lstChecklistDocuments.ItemClick += lstChecklistDocuments_ItemClick;

            if (checklistHintsEnabled)
                _btnNext.Click += btnNext_Click;

            RenderChecklistDocumentsListAdapter(_checklist.ChecklistFiles);
        }

        private void btnNext_Click(object? sender, EventArgs e)
        {
            //Save progress
            var progress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);

            // The next stage follows a fixed order: asset selection first, then project selection,
            // then questions. A checklist that requires both an asset and a project therefore goes
            // to asset selection.
            if (_checklist.RequireAssetSelection)
            {
                progress.NextStage = ChecklistStages.AssetSelection;
            }
            else if (_checklist.RequireProjectSelection)
            {
                progress.NextStage = ChecklistStages.ProjectSelection;
            }
            else
            {
                progress.NextStage = ChecklistStages.Question;
            }
            // The updated progress is saved before the chosen stage is loaded.
            ChecklistProvider.SaveProgress(progress);
            PlatformUi.LoadNextChecklistQuestion(this, progress.NextStage);
        }

        private void lstChecklistDocuments_ItemClick(object? sender, AdapterView.ItemClickEventArgs e)
        {
            // Casts the list's adapter and takes the item at the tapped position. The ! operators
            // only silence compiler warnings, so the null check below still returns early when no
            // item is found.
            var selectedChecklistDocument = (((ChecklistDocumentsListAdapter?)_lstChecklistDocuments!.Adapter)!.ElementAt(e.Position)!);

            if (selectedChecklistDocument == null)
                return;

            var localFilePath = _sharedUi.GenerateChecklistDocumentLocalFilePath(Xamarin.Essentials.FileSystem.AppDataDirectory, selectedChecklistDocument);

            // A document opens only when a path was produced (an empty string means none) and the
            // local file passes verification against its FileSize. Otherwise the tap does nothing,
            // and it also does nothing for file types other than PDF, JPG and PNG.
            if (localFilePath != string.Empty && _sharedUi.VerifyLocalDocument(localFilePath, selectedChecklistDocument.FileSize))
            {
                if ((ChecklistFileTypeEnum)selectedChecklistDocument.FileTypeId == ChecklistFileTypeEnum.PDF)
                {
                    //open localfile in device pdf viewer
                    PlatformUi.LaunchExternalDocumentViewer(localFilePath);
                }
                else if ((ChecklistFileTypeEnum)selectedChecklistDocument.FileTypeId == ChecklistFileTypeEnum.JPG || (ChecklistFileTypeEnum)selectedChecklistDocument.FileTypeId == ChecklistFileTypeEnum.PNG)
                {
                    // The document's name becomes the web view's title.
                    var documentTitle = selectedChecklistDocument.Name;
                    PlatformUi.ShowWebView(this, documentTitle, localFilePath);
                }
            }
        }

        private void RenderChecklistDocumentsListAdapter(List<ChecklistFile> checklistDocuments)
        {
            // Hides any loader still showing before the list is drawn.
            PlatformUi.HideLoader();

            // The first call creates the adapter. Later calls refresh that same adapter in place,
            // so the cast in the item click handler keeps working.
            if (_lstChecklistDocuments.Adapter == null)
                _lstChecklistDocuments.Adapter = new ChecklistDocumentsListAdapter(this, checklistDocuments);
            else
                ((ChecklistDocumentsListAdapter)_lstChecklistDocuments.Adapter).Refresh(checklistDocuments);
        }

        #endregion
    }
}
