/*
 * Adapts a list of checklist templates to an Android list view, showing each template's name in a
 * row inflated from the ChecklistListItem layout. Rows are recycled through a view holder kept in
 * each view's Tag, so the name text view is looked up only when a row is first inflated. Refresh
 * swaps in a new list and tells the view to redraw.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Android.App;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    internal class ChecklistsListAdapter : BaseAdapter<ChecklistTemplateWithQuestions>
    {
        #region Members

        private readonly BaseActivity _context;
        private List<ChecklistTemplateWithQuestions> _checklists;

        private IUserProvider _userProvider;

        #endregion

        #region Dependency injection

        protected IUserProvider UserProvider
        {
            get
            {
                // Resolved from the container on first access and cached in _userProvider, so
                // later reads skip the container.
                return _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
            }
        }

        #endregion

        #region Constructors

        public ChecklistsListAdapter(BaseActivity context, List<ChecklistTemplateWithQuestions> checklists) : base()
        {
            _context = context;
            _checklists = checklists;
        }

        #endregion

        #region Base adapter overrides

        public override int Count
        {
            get { return _checklists.Count; }
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the id, so an id matches the same checklist only while the
            // list order stays unchanged.
            return position;
        }

        public override ChecklistTemplateWithQuestions this[int index]
        {
            get { return _checklists[index]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row carries its ViewHolder in Tag; a null convertView, or a Tag of
            // another type, gives null and forces a fresh inflate.
            var holder = (convertView?.Tag as ViewHolder) ?? null;

            View view = convertView;
            if (holder == null)
            {
                holder = new ViewHolder();
                // attachToRoot is false because the list view attaches the row itself; passing
                // parent still lets its layout params apply.
                view = _context.LayoutInflater.Inflate(Resource.Layout.ChecklistListItem, parent, false);

                holder.Name = view.FindViewById<TextView>(Resource.Id.TkTvName);

                // Tag holds a Java object, which is why ViewHolder derives from Java.Lang.Object.
                view.Tag = holder;
            }

            ChecklistTemplateWithQuestions checklist = this[position];

            holder.Name.Text = checklist.Name;

            return view;
        }

        #endregion

        #region Public methods

        public void Refresh(List<ChecklistTemplateWithQuestions> checklists)
        {
            _checklists = checklists;
            // Replacing the list alone would not redraw; NotifyDataSetChanged makes the list
            // re-read Count and call GetView again.
            NotifyDataSetChanged();
        }

        public ChecklistTemplateWithQuestions ElementAt(int position)
        {
            // Same lookup as the indexer; a position outside the list throws.
            return _checklists[position];
        }
        #endregion

        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
        }
    }
}
