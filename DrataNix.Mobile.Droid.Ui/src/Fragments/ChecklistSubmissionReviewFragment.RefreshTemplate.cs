/*
 * Redraws the checklist submission review list from the fragment's _submission and _template,
 * turning on both refresh indicators for a forced refresh and clearing them once the list is
 * drawn. If either object is null, an information dialog appears instead, and dismissing it goes
 * back.
 */
using DrataNix.Mobile.Droid.Ui.Adapters;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public partial class ChecklistSubmissionReviewFragment
    {
        public void RefreshTemplate(bool forceRefresh)
        {
            // Only a forced refresh turns the indicators on, and not again while one is already
            // showing; after a successful draw both are cleared below.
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
            // The adapter is built on the first call and refreshed in place with the same template
            // and submission on later ones.
            if (_lstChecklistTemplate.Adapter == null)
            {
                _lstChecklistTemplate.Adapter = new ChecklistSubmissionReviewListAdapter(ParentContext, _template, _submission);
            }
            else
            {
                ((ChecklistSubmissionReviewListAdapter)_lstChecklistTemplate.Adapter).Refresh(_template, _submission);
            }
        }
    }
}
