/*
 * Shows each question of a checklist template as a row with the question text, the submitted
 * answer as display text, and an optional severity marker. GetView finds the submission's answer
 * by ChecklistQuestionId. It then deserializes the question's ConfigurationJson into the
 * configuration class for that question type, which turns the raw answer value into text. Rows
 * follow the template's question list in its order, so an answer whose question is not in the
 * template never appears. Inflated rows are reused through a holder stored in each view's Tag.
 */
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Newtonsoft.Json;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class ChecklistSubmissionReviewListAdapter : BaseAdapter<ChecklistQuestionSimple>
    {
        private readonly BaseActivity _context;
        private readonly ChecklistTemplateWithQuestions _template;

        /// <summary>
        /// The template supplies the rows and their order. The submission is only searched for
        /// answers while rows are bound.
        /// </summary>
        public ChecklistSubmissionReviewListAdapter(BaseActivity context, ChecklistTemplateWithQuestions template, ChecklistSubmission submission)
        {
            _context = context;
            _submission = submission;
            _template = template;
        }

        public override int Count => _template.ChecklistQuestions.Count;

        public override ChecklistQuestionSimple this[int index] => _template.ChecklistQuestions[index];

        private readonly ChecklistSubmission _submission;
        private IPlatformUi _platformUi;

        /// <summary>
        /// Resolved from the Unity container the first time it is read, then cached in _platformUi
        /// for later reads.
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        /// The id is just the row position, so it names a slot in the list rather than a particular
        /// question.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;
            var questionSimple = this[position];
            var view = convertView;
            // A recycled view whose Tag is not an ItemViewHolder is treated like no view at all,
            // and the branch below inflates a fresh row.
            if (view is not null)
            {
                holder = view.Tag as ItemViewHolder;
            }

            if (holder is null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.checklist_submission_item_detail, parent, false);

                holder.ChecklistQuestionLabel = view.FindViewById<TextView>(Resource.Id.checklistQuestionLabel);
                holder.ChecklistAnswerLabel = view.FindViewById<TextView>(Resource.Id.checklistAnswerLabel);
                holder.SeverityImage = view.FindViewById<ImageView>(Resource.Id.severityImageView);
                holder.SeverityLayout = view.FindViewById<RelativeLayout>(Resource.Id.severityLayout);

                // Storing the holder in Tag lets later binds of this recycled view skip the
                // FindViewById lookups.
                view.Tag = holder;
            }

            var selectedQuestion = _template.ChecklistQuestions[position];

            // Takes the first answer whose ChecklistQuestionId matches; later duplicates are
            // ignored. The result is null when the question was not answered.
            var ans = _submission.Answers.FirstOrDefault(a => a.ChecklistQuestionId == selectedQuestion.ChecklistQuestionId);

            string answer = "N/A";
            string question = "Question N/A";

            // Visibility is reset on every bind because the view may be reused. The severity
            // layout stays hidden unless a severity case below shows it.
            holder.SeverityImage.Visibility = ViewStates.Visible;
            holder.SeverityLayout.Visibility = ViewStates.Gone;

            if (selectedQuestion is null)
            {
                holder.ChecklistAnswerLabel.Text = answer;
                holder.ChecklistQuestionLabel.Text = question;

                return view;
            }

            question = selectedQuestion.Text;

            // A missing answer and an answer with a null value are handled the same way.
            // Acknowledge questions still read "Acknowledged", every other type reads "N/A", and
            // no severity marker is shown.
            if (ans?.Value == null)
            {
                if (selectedQuestion.ChecklistQuestionTypeEnum == ChecklistQuestionTypes.Acknowledge)
                {
                    answer = "Acknowledged";
                }
                else
                {
                    answer = "N/A";
                }

                holder.ChecklistAnswerLabel.Text = answer;
                holder.ChecklistQuestionLabel.Text = question;
                return view;
            }

            // Each case deserializes the configuration again on every bind. The raw object value
            // is cast to the type that configuration expects: bool? for YesNo, double? for Number,
            // bool for LogOn, and its string form for the text-based types.
            switch (selectedQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.YesNo:
                    var configurationYesNo = JsonConvert.DeserializeObject<ChecklistYesNoQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationYesNo.ConvertAnswerToString((bool?)ans.Value);
                    break;

                case ChecklistQuestionTypes.Number:
                    var configurationNumber = JsonConvert.DeserializeObject<ChecklistNumberQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationNumber.ConvertAnswerToString((double?)ans.Value);
                    break;

                case ChecklistQuestionTypes.Text:
                    var configurationText = JsonConvert.DeserializeObject<ChecklistTextQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationText.ConvertAnswerToString((ans.Value).ToString());
                    break;

                case ChecklistQuestionTypes.SelectList:
                    var configurationSelectList = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationSelectList.ConvertAnswerToString((ans.Value).ToString());
                    break;

                case ChecklistQuestionTypes.Signature:
                    var configurationSignature = JsonConvert.DeserializeObject<ChecklistSignatureQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    // Signature and photo answers get the "(tap to view)" suffix and blue text to
                    // mark the row as opening the captured media.
                    answer = configurationSignature.ConvertAnswerToString((ans.Value).ToString()) + " (tap to view)";
                    holder.ChecklistAnswerLabel.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.blue)));
                    break;

                case ChecklistQuestionTypes.Photo:
                    var configurationPhoto = JsonConvert.DeserializeObject<ChecklistPhotoQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationPhoto.ConvertAnswerToString((ans.Value).ToString()) + " (tap to view)";
                    holder.ChecklistAnswerLabel.SetTextColor(new Color(ContextCompat.GetColor(_context, Resource.Color.blue)));
                    break;

                case ChecklistQuestionTypes.Acknowledge:
                    answer = "Acknowledged";
                    break;

                case ChecklistQuestionTypes.LogOn:
                    var configurationLogOnOrOff = JsonConvert.DeserializeObject<ChecklistLogOnOrOffQuestionConfiguration>(selectedQuestion.ConfigurationJson);
                    answer = configurationLogOnOrOff.ConvertAnswerToString((bool)ans.Value);
                    break;

                default:
                    answer = "N/A";
                    break;
            }

            // Severity sets the marker's tint: Low is gray, Medium orange and High red. Any other
            // value keeps the layout hidden.
            switch (ans.Severity)
            {
                case ChecklistSeverityFlags.Low:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Gray);
                    break;

                case ChecklistSeverityFlags.Medium:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Orange);
                    break;

                case ChecklistSeverityFlags.High:
                    holder.SeverityLayout.Visibility = ViewStates.Visible;
                    holder.SeverityImage.SetColorFilter(Color.Red);
                    break;

                default:
                    holder.SeverityLayout.Visibility = ViewStates.Gone;
                    break;
            }

            holder.ChecklistAnswerLabel.Text = answer;
            holder.ChecklistQuestionLabel.Text = question;
            return view;
        }

        /// <summary>
        /// Reads the template list directly, the same as the indexer.
        /// </summary>
        public ChecklistQuestionSimple ElementAt(int position)
        {
            return _template.ChecklistQuestions[position];
        }

        public void Refresh(ChecklistTemplateWithQuestions template, ChecklistSubmission submission)
        {
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Derives from Java.Lang.Object because View.Tag only holds Java objects.
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
        {
            public TextView ChecklistQuestionLabel {get; set; }
            public TextView ChecklistAnswerLabel { get; set; }
            public ImageView SeverityImage { get; set; }
            public RelativeLayout SeverityLayout { get; set; }
        }
    }
}
