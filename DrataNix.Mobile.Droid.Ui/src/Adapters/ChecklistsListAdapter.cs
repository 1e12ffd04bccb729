/*
 * Shows a list of checklist templates in an Android list view, with one row per template
 * displaying its name. GetView reuses a recycled row when its Tag holds a ViewHolder. Otherwise it
 * inflates a new row and stores the row's TextView in a holder on the Tag. Refresh swaps the
 * backing list and tells the view to redraw.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class ChecklistsListAdapter : BaseAdapter<ChecklistTemplateWithQuestions>
    {
        private readonly BaseActivity _context;
        private IUserProvider _userProvider;
        private List<ChecklistTemplateWithQuestions> _checklists;

        protected IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public ChecklistsListAdapter(BaseActivity context, List<ChecklistTemplateWithQuestions> checklists)
        {
            _context = context;
            _checklists = checklists;
        }
        /// <summary>
        /// A null list passed to the constructor or to Refresh makes this throw.
        /// </summary>
        public override int Count => _checklists.Count;

        /// <summary>
        /// The position doubles as the row id, so ids don't follow items across Refresh.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override ChecklistTemplateWithQuestions this[int index] => _checklists[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;

            var view = convertView;
            if (view is not null)
            {
                // A recycled view whose Tag isn't a ViewHolder gives null here, so a fresh row is
                // inflated.
                holder = view.Tag as ViewHolder;
            }
            if (holder is null)
            {
                holder = new ViewHolder();
                // Passing parent with false gives the row the parent's layout params without
                // attaching it, because the list view attaches rows itself.
                view = _context.LayoutInflater.Inflate(Resource.Layout.checklist_template_item, parent, false);

                holder.Name = view.FindViewById<TextView>(Resource.Id.checklistName);

                view.Tag = holder;
            }

            var dispatchRequest = this[position];
            holder.Name.Text = dispatchRequest.Name;

            return view;
        }

        /// <summary>
        /// Only the reference is replaced. NotifyDataSetChanged makes the view re-read Count and
        /// rebind the visible rows.
        /// </summary>
        public void Refresh(List<ChecklistTemplateWithQuestions> checklists)
        {
            _checklists = checklists;
            NotifyDataSetChanged();
        }

        public ChecklistTemplateWithQuestions ElementAt(int position)
        {
            return _checklists[position];
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag, which holds a Java
        /// object.
        /// </summary>
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
        }
    }
}
