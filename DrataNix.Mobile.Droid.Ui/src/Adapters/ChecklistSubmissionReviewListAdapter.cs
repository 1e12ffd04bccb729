/*
 * Shows a read-only review of one checklist submission as a list, one row per question in the
 * template. For each row it finds the question by its sequence number, then finds that question's
 * answer in the submission by question id. The question's ConfigurationJson is turned into a
 * configuration object that formats the answer text, and the answer's severity decides whether a
 * coloured flag is shown. Refresh swaps in a new template and submission and redraws the list.
 */
using System;
using System.Linq;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Mobile.Ui;
using DrataNix.Api.Model.Enums;
using AndroidX.Core.Content;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    /// <summary>
    /// List rows come from the template's questions, and answers are looked up in the submission
    /// each time a row is drawn, so the two objects must belong together.
    /// </summary>
    internal class ChecklistSubmissionReviewListAdapter : BaseAdapter<ChecklistQuestionSimple>
    {
        private readonly BaseActivity _context;
        private ChecklistTemplateWithQuestions _template;
        private ChecklistSubmission _submission;

        /// <summary>
        /// Filled on first read of PlatformUi and reused after that.
        /// </summary>
        private IPlatformUi _platformUi;

        /// <summary>
        /// Resolved from the Unity container only the first time it is used, then cached in
        /// _platformUi.
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
        
        

        public ChecklistSubmissionReviewListAdapter(BaseActivity context, ChecklistTemplateWithQuestions template, ChecklistSubmission submission)
        {
            _context = context;
            _submission = submission;
            _template = template;
        }

        /// <summary>
        /// Row count is the number of template questions, whether or not each one has an answer.
        /// </summary>
        public override int Count => _template.ChecklistQuestions.Count;

        public override ChecklistQuestionSimple this[int index] => _template.ChecklistQuestions[index];
        

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag, which lets a recycled row
        /// skip the FindViewById lookups.
        /// </summary>
        class ItemViewHolder : Java.Lang.Object
        {
            public TextView ChecklistQuestionLabel { get; set; }
            public TextView ChecklistAnswerLabel { get; set; }
            public ImageView SeverityImage { get; set; }
            public RelativeLayout SeverityLayout { get; set; }
        }

        /// <summary>
        /// Rows are reused: a convertView that already carries an ItemViewHolder in its Tag is
        /// filled again, otherwise a new row is inflated.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ChecklistSubmissionReviewListAdapter.ItemViewHolder itemViewHolder = null;
            View view = convertView;
            var item = this[position];

            if (view != null)
            {
                itemViewHolder = view.Tag as ChecklistSubmissionReviewListAdapter.ItemViewHolder;
            }

            if (itemViewHolder == null)
            {
                itemViewHolder = new ChecklistSubmissionReviewListAdapter.ItemViewHolder();
                // Passing parent with false uses the parent's layout parameters without adding the
                // row to it, which the list does itself.
                view = ((Android.App.Activity)_context).LayoutInflater.Inflate(Resource.Layout.ChecklistSubmissionReviewItemLayout, parent, false);
                itemViewHolder.ChecklistQuestionLabel = view.FindViewById<TextView>(Resource.Id.ChecklistQuestionLabel);
                itemViewHolder.ChecklistAnswerLabel = view.FindViewById<TextView>(Resource.Id.ChecklistAnswerLabel);
                itemViewHolder.SeverityImage = view.FindViewById<ImageView>(Resource.Id.SeverityImage);
                itemViewHolder.SeverityLayout = view.FindViewById<RelativeLayout>(Resource.Id.SeverityLayout);
                view.Tag = itemViewHolder;
            }

            // Rows are matched by Sequence, not by list index: position 0 shows the question whose
            // Sequence is 1, position 1 the one with Sequence 2, and so on.
            var selectedQuestion = _template.ChecklistQuestions.FirstOrDefault(a => a.Sequence == position + 1);
            // With no matching question, selectedQuestion?.ChecklistQuestionId is null, and any
            // answer whose id is also null could match here.
            var answer = _submission.Answers.FirstOrDefault(a => a.ChecklistQuestionId == selectedQuestion?.ChecklistQuestionId);

            string answerString = "N/A";
            string question = "Question N/A";

            // Reset on every call because a recycled row may still show the severity flag from the
            // question it showed before.
            itemViewHolder.SeverityImage.Visibility = ViewStates.Visible;
            itemViewHolder.SeverityLayout.Visibility = ViewStates.Gone;

            // No question with this sequence number: the row shows placeholder text, and the
            // severity flag stays hidden by the reset above.
            if (selectedQuestion == null)
            {
                itemViewHolder.ChecklistAnswerLabel.Text = answerString;
                itemViewHolder.ChecklistQuestionLabel.Text = question;
                return view;
            }

            question = selectedQuestion.Text;

            // An empty answer still counts as done for an Informational question, which needs no
            // input. For any other type it shows "N/A", and the severity switch below is skipped.
            if (answer == null || answer.Value == null)
            {
                if (selectedQuestion.ChecklistQuestionTypeEnum == ChecklistQuestionTypes.Informational)
                    answerString = "Acknowledged";
                else
                    answerString = "N/A";
                itemViewHolder.ChecklistAnswerLabel.Text = answerString;
                itemViewHolder.ChecklistQuestionLabel.Text = question;
                return view;
            }

            switch (selectedQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.YesNo:
                    // Each case builds its configuration object from the question's JSON, and that
                    // object turns the stored answer into display text.
                    ChecklistYesNoQuestionConfiguration yesNoQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistYesNoQuestionConfiguration>(selectedQuestion.ConfigurationJson);

                    // The stored value may not be a bool already. If the direct cast throws, the
                    // value's text is parsed instead, and if that also fails the row keeps "N/A".
                    try
                    {
                        answerString = yesNoQuestionConfiguration.ConvertAnswerToString((bool?)answer.Value);
                    }
                    catch
                    {
                        if (bool.TryParse(answer.Value.ToString(), out bool boolValue))
                        {
                            answerString = yesNoQuestionConfiguration.ConvertAnswerToString(boolValue);
                        }
                    }

                    break;

                case ChecklistQuestionTypes.Number:
                    ChecklistNumberQuestionConfiguration numberQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistNumberQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    try
                    {
                        // Same pattern as YesNo: a value that is not already a double (for example
                        // a string) throws on the cast and is parsed from its text. Text that
                        // cannot be parsed leaves "N/A".
                        answerString = numberQuestionConfiguration.ConvertAnswerToString((double?)answer.Value);
                    }
                    catch
                    {
                        if (double.TryParse(answer.Value.ToString(), out double dblValue))
                        {
                            answerString = numberQuestionConfiguration.ConvertAnswerToString(dblValue);
                        }
                    }
                    break;

                case ChecklistQuestionTypes.Text:
                    ChecklistTextQuestionConfiguration textQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistTextQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answerString = textQuestionConfiguration.ConvertAnswerToString(answer.Value.ToString());
                    break;

                case ChecklistQuestionTypes.Datetime:
                    ChecklistDatetimeQuestionConfiguration datetimeQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistDatetimeQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    // The stored text is parsed as a date and moved to the device's local time
                    // before it is formatted.
                    answerString = datetimeQuestionConfiguration.ConvertAnswerToString(DateTime.Parse(answer.Value.ToString()).ToLocalTime());
                    break;

                case ChecklistQuestionTypes.SelectList:
                    ChecklistSelectListQuestionConfiguration selectListQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answerString = selectListQuestionConfiguration.ConvertAnswerToString(answer.Value.ToString());
                    break;

                case ChecklistQuestionTypes.Signature:
                    ChecklistSignatureQuestionConfiguration signatureQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistSignatureQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    // Signature and Photo answers are shown in link colour with "(tap to view)",
                    // so the user knows the row opens the captured item.
                    answerString = signatureQuestionConfiguration.ConvertAnswerToString(answer.Value.ToString()) + " (tap to view)";
                    itemViewHolder.ChecklistAnswerLabel.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.link_font_colour)));
                    break;

                case ChecklistQuestionTypes.Photo:
                    ChecklistPhotoQuestionConfiguration photoQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistPhotoQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answerString = photoQuestionConfiguration.ConvertAnswerToString(answer.Value.ToString()) + " (tap to view)";
                    itemViewHolder.ChecklistAnswerLabel.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.link_font_colour)));
                    break;

                case ChecklistQuestionTypes.Informational:
                    answerString = "Acknowledged";
                    break;

                case ChecklistQuestionTypes.LogOnOrOff:
                    ChecklistLogOnOrOffQuestionConfiguration logOnOrOffQuestionConfiguration = Newtonsoft.Json.JsonConvert.DeserializeObject<ChecklistLogOnOrOffQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    try
                    {
                        // If the cast fails, the text is parsed instead. Text that cannot be
                        // parsed counts as false, so this case always produces a value and never
                        // keeps "N/A".
                        answerString = logOnOrOffQuestionConfiguration.ConvertAnswerToString((bool)answer.Value);
                    }
                    catch
                    {
                        answerString = logOnOrOffQuestionConfiguration.ConvertAnswerToString(bool.TryParse(answer.Value.ToString(), out bool val) && val);
                    }
                    break;

                default:
                    answerString = "N/A";
                    break;
            }

            // Only answered rows reach this point. Attention shows a gray flag, Severe orange and
            // Critical red, and any other severity hides the flag.
            switch (answer.Severity)
            {
                case ChecklistSeverityFlags.Attention:
                    itemViewHolder.SeverityLayout.Visibility = ViewStates.Visible;
                    itemViewHolder.SeverityImage.SetColorFilter(Color.Gray);
                    break;

                case ChecklistSeverityFlags.Severe:
                    itemViewHolder.SeverityLayout.Visibility = ViewStates.Visible;
                    itemViewHolder.SeverityImage.SetColorFilter(Color.Orange);
                    break;

                case ChecklistSeverityFlags.Critical:
                    itemViewHolder.SeverityLayout.Visibility = ViewStates.Visible;
                    itemViewHolder.SeverityImage.SetColorFilter(Color.Red);
                    break;

                default:
                    itemViewHolder.SeverityLayout.Visibility = ViewStates.Gone;
                    break;
            }

            itemViewHolder.ChecklistAnswerLabel.Text = answerString;
            itemViewHolder.ChecklistQuestionLabel.Text = question;

            return view;
        }

        /// <summary>
        /// Uses the list index directly, unlike GetView, which looks questions up by Sequence.
        /// </summary>
        public ChecklistQuestionSimple ElementAt(int position)
        {
            return _template.ChecklistQuestions[position];
        }

        /// <summary>
        /// Replaces both sources together so that questions and answers stay in step, then tells
        /// the list to redraw.
        /// </summary>
        public void Refresh(ChecklistTemplateWithQuestions template, ChecklistSubmission submission)
        {
            _template = template;
            _submission = submission;
            NotifyDataSetChanged();
        }
    }
}
