/*
 * Shows APIs paired with tokens as an Android list, one row per API labelled with its name. The
 * constructor splits the dictionary into parallel key and value lists, so one row position indexes
 * both; the indexer and ElementAt rebuild a one-entry dictionary from a position, and GetView
 * reads its key.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class ApiSelectorListAdapter : BaseAdapter<Dictionary<ApiDetail, string>>
    {
        private readonly BaseActivity _context;
        private readonly List<ApiDetail> _apis;
        private readonly List<string> _tokens;

        /// <summary>
        /// Resolved from the Unity container on first use of PlatformUi, then cached.
        /// </summary>
        private IPlatformUi _platformUi;

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public ApiSelectorListAdapter(BaseActivity context, Dictionary<ApiDetail, string> apisAndTokens)
        {
            _context = context;

            // A Dictionary enumerates Keys and Values in matching order, so _apis[i] pairs with
            // _tokens[i].
            _apis = apisAndTokens.Keys.ToList();
            _tokens = apisAndTokens.Values.ToList();
        }

        public Dictionary<ApiDetail, string> ElementAt(int position)
        {
            if (position < _apis.Count && position < _tokens.Count)
                return new Dictionary<ApiDetail, string> {{_apis[position], _tokens[position]}};
            // A position past either list logs a not-authenticated exception, signs out, and
            // returns null.
            PlatformUi.LogExceptionAndSignOut(_context, new Android.Security.Keystore.UserNotAuthenticatedException());
            return null;
        }

        public override int Count
        {
            get { return _apis.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Dictionary<ApiDetail, string> this[int index] =>
            new Dictionary<ApiDetail, string>
                {{_apis[index], _tokens[index]}};

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Reuses the recycled row when one is passed, otherwise inflates a new row without
            // attaching it to parent.
            View view = convertView
                        ?? _context.LayoutInflater.Inflate(Resource.Layout.ListApiSelector, parent, false);

            var apiDict = this[position];

            view.FindViewById<TextView>(Resource.Id.list_api).Text = apiDict.First().Key.Name;

            return view;
        }
    }
}
