/*
 * Feeds a list of checklist files into an Android list view, one row per file showing its name.
 * The list is held by reference, and Refresh swaps it out wholesale before telling the view to
 * redraw.
 */
using Android.Views;
using System.Collections.Generic;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class ChecklistDocumentsListAdapter : BaseAdapter<ChecklistFile>
    {
        private readonly BaseActivity _context;
        private List<ChecklistFile> _checklistFilesList;
        public ChecklistDocumentsListAdapter(BaseActivity context, List<ChecklistFile> checklistFilesList) : base()
        {
            _context = context;
            _checklistFilesList = checklistFilesList;
        }

        public override int Count => _checklistFilesList.Count;

        /// <summary>
        /// Ids are just positions, so they shift when the list is replaced and don't identify a
        /// file.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override ChecklistFile this[int index] => _checklistFilesList[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused as it is, and only its name label is set here.
            var view = convertView != null ? convertView : _context.LayoutInflater.Inflate(Resource.Layout.checklists_documents_list_item, parent, false);
            var checklistFile = this[position];
            var checklistFileName = view.FindViewById<TextView>(Resource.Id.lblChecklistDocumentName);
            checklistFileName.Text = checklistFile.Name;

            return view;
        }

        public void Refresh(List<ChecklistFile> list)
        {
            _checklistFilesList = list;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// This is the same lookup as the indexer, so a position outside the current list throws
        /// instead of returning null.
        /// </summary>
        public ChecklistFile ElementAt(int position)
        {
            return _checklistFilesList[position];
        }
    }
}
