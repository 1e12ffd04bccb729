using System;
using System.Linq;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;

using Plugin.CurrentActivity;

using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;

using Unity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
	public class ChecklistSubmissionReviewFragment : Fragment
	{
		#region Private Properties
		private IPlatformUi _platformUi;
		private IChecklistProvider _checklistResponse;

		private SwipeRefreshLayout _pulChecklistTemplate;
		private SwipeRefreshLayout _pulChecklistNoTemplate;
		private TextView _txtNoChecklistTemplate;
		private ListView _lstChecklistTemplate;
		private ChecklistQuestionSimple _selectedQuestion;
		#endregion

		#region Protected Properties
		private readonly ChecklistTemplateWithQuestions _template;
		private readonly ChecklistSubmission _submission;
		protected BaseActivity ParentContext { get; set; }
		#endregion

		#region Public Properties
		public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
		public IChecklistProvider ChecklistProvider => _checklistResponse ?? (_checklistResponse = Infrastructure.Unity.Container.Resolve<IChecklistProvider>());
		#endregion

		#region Constructors
		public ChecklistSubmissionReviewFragment(BaseActivity parentContext) : this()
		{
			ParentContext = parentContext;
			_template = ChecklistProvider.GetTargetChecklistSubmissionTemplate();
			_submission = ChecklistProvider.GetTargetChecklistSubmission();
		}

		public ChecklistSubmissionReviewFragment()
		{
			base.RetainInstance = true;
		}
		#endregion Constructors

		#region Public Methods
		/// <summary>
		/// Called to have the fragment instantiate its user interface view.
		/// </summary>
		/// <param name="inflater">The LayoutInflater object that can be used to inflate any views in the fragment.</param>
		/// <param name="container">If non-null, this is the parent view that the fragment's UI should be attached to.The fragment should not add the view itself, but this can be used to generate the LayoutParams of the view.</param>
		/// <param name="savedInstanceState">If non-null, this fragment is being re-constructed from a previous saved state as given here.</param>
		/// <returns>Return the View for the fragment's UI, or null.</returns>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.fragment_drivers_checklist, container, false);

			// Get reference to UI components
			_pulChecklistTemplate = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistTemplate);
			_pulChecklistNoTemplate = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistNoTemplate);
			_txtNoChecklistTemplate = view.FindViewById<TextView>(Resource.Id.txtNoChecklistTemplate);
			_lstChecklistTemplate = _pulChecklistTemplate.FindViewById<ListView>(Resource.Id.lstChecklistTemplate);
			_lstChecklistTemplate.ItemClick += _lstChecklistTemplate_ItemClick;

			SetupUi();
			RefreshTemplate(false);
			RenderResult(false, true);

			return view;
		}

		/// <summary>
		/// Called when the fragment is visible to the user and actively running.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();
			RefreshTemplate(true);
		}

		/// <summary>
		/// Called when the Fragment is no longer resumed.
		/// </summary>
		public override void OnPause()
		{
			base.OnPause();
		}

		public void RefreshTemplate(bool forceRefresh)
		{
			if (forceRefresh && !_pulChecklistTemplate.Refreshing)
			{
				_pulChecklistTemplate.Refreshing = true;
				_pulChecklistNoTemplate.Refreshing = true;
			}

			RenderResult(true, false);

			if (this._submission == null || this._template == null)
			{
				PlatformUi.ShowInformation(this.ParentContext, "Unable to retrieve checklist response for selected asset", "Error", () => this.ParentContext.OnBackPressed());
				return;
			}

			PlatformUi.HideLoader();
			RenderResult(_submission.Answers.Count > 0, false);
			_pulChecklistTemplate.Refreshing = false;
			_pulChecklistNoTemplate.Refreshing = false;
			if (_lstChecklistTemplate.Adapter == null)
			{
				_lstChecklistTemplate.Adapter = new ChecklistSubmissionReviewListAdapter(ParentContext, _template, _submission);
			}
			else
			{
				((ChecklistSubmissionReviewListAdapter)_lstChecklistTemplate.Adapter).Refresh(_template, _submission);
			}
		}
		#endregion

		#region Protected Methods
		protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.activity_no_animation, int exitAnimation = Resource.Animation.activity_zoom_out)
		{
			var intent = new Intent(this.ParentContext, activity);
			if (parameter != null)
			{
				intent.PutExtra("SerializedParameter", parameter);
			}
			StartActivity(intent);
			this.Activity.OverridePendingTransition(enterAnimation, exitAnimation);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Setter for component values to display on screen
		/// </summary>
		private void SetupUi()
		{
			if (ParentContext == null)
				ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;

			_pulChecklistTemplate.Refresh += (object sender, EventArgs args) =>
			{
				RefreshTemplate(true);
			};

			_pulChecklistNoTemplate.Refresh += (object sender, EventArgs args) =>
			{
				RefreshTemplate(true);
			};
		}

		private void RenderResult(bool refresh, bool isInitialLoad)
		{
			if (refresh)
			{
				_pulChecklistTemplate.Visibility = ViewStates.Visible;
				_pulChecklistNoTemplate.Visibility = ViewStates.Gone;
			}
			else
			{
				_pulChecklistTemplate.Visibility = ViewStates.Gone;
				_pulChecklistNoTemplate.Visibility = ViewStates.Visible;
			}
			_txtNoChecklistTemplate.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
		}

		private void _lstChecklistTemplate_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var adapter = (ChecklistSubmissionReviewListAdapter)_lstChecklistTemplate.Adapter;
			_selectedQuestion = adapter.ElementAt(e.Position);

			var answer = _submission.Answers.FirstOrDefault(a => a.ChecklistQuestionId == _selectedQuestion.ChecklistQuestionId);
			// if question type is photo...
			if (_selectedQuestion.ChecklistQuestionTypeEnum == ChecklistQuestionTypes.Photo && answer != null)
			{
				//// convert back to string
				const string title = "Photo";
				var content = answer.Value.ToString();

				//// View image
				PlatformUi.ShowWebView(ParentContext, title, content);
			}

			// if question type is signature...
			if (_selectedQuestion.ChecklistQuestionTypeEnum == ChecklistQuestionTypes.Signature && answer != null)
			{
				//// convert back to string
				const string title = "Signature";
				var content = answer.Value.ToString();

				//// View image
				PlatformUi.ShowWebView(ParentContext, title, content);
			}
		}
		#endregion
	}
}
