namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    using System.Collections.Generic;
    using System.Linq;
    using Android.App;
    using Android.Views;
    using Android.Widget;
    using Unity;
    using DrataNix.Api.Model;
    using DrataNix.Mobile.Ui;
    using DrataNix.Mobile.Droid.Ui.Infrastructure;

    /// <summary>
    /// List adapter for APIs
    /// </summary>
    /// <seealso cref="BaseAdapter{T}" />
    public class ApiSelectorListAdapter : BaseAdapter<KeyValuePair<ApiDetail, AuthenticateResponse>>
    {
        /// <summary>
        /// The context
        /// </summary>
        private readonly BaseActivity _context;

        /// <summary>
        /// The Apis
        /// </summary>
        private readonly List<ApiDetail> _apis;

        /// <summary>
        /// The <see cref="AuthenticateResponse"/>
        /// </summary>
        private readonly List<AuthenticateResponse> _authenticateResponses;

        /// <summary>
        /// Gets the Platform UI.
        /// </summary>
        /// <value>
        /// The Platform UI.
        /// </value>    
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        /// The <see cref="PlatformUi" />
        /// </summary>
        private IPlatformUi _platformUi = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiSelectorListAdapter"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="apisAndTokens">The apis and tokens.</param>
        public ApiSelectorListAdapter(BaseActivity context, Dictionary<ApiDetail, AuthenticateResponse> apisAndTokens)
        {
            _context = context;
            // Keys and Values of one dictionary enumerate in the same order, so index i in both
            // lists comes from the same entry.
            _apis = apisAndTokens.Keys.ToList();
            // Both lists are copies, so later changes to the dictionary do not reach this adapter.
            _authenticateResponses = apisAndTokens.Values.ToList();
        }

        /// <summary>
        /// Gets the <see cref="KeyValuePair{ApiDetail, AuthenticateResponse}"/> at the specified position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        /// <remarks>
        /// If the position has no matching token, the error is logged and the user is signed out
        /// </remarks>
        public KeyValuePair<ApiDetail, AuthenticateResponse> ElementAt(int position)
        {
            // An out-of-range position logs an error and signs the user out. It then returns a
            // default pair whose key and value are both null, and callers must allow for that.
            if (position < _apis.Count && position < _authenticateResponses.Count)
            {
                return new KeyValuePair<ApiDetail, AuthenticateResponse>(_apis[position], _authenticateResponses[position]);
            }

            _context.LogExceptionAndSignOut(new Android.Security.Keystore.UserNotAuthenticatedException());
            return new KeyValuePair<ApiDetail, AuthenticateResponse>();
        }

        /// <summary>
        /// Gets the number of APIs
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public override int Count => _apis.Count;

        /// <summary>
        /// Gets the item identifier.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>
        /// position.
        /// </returns>
        public override long GetItemId(int position)
        {
            // The row id is simply the position. Ids are not stable if the data changes.
            return position;
        }

        /// <summary>
        /// Gets the API and its token at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public override KeyValuePair<ApiDetail, AuthenticateResponse> this[int index] => new KeyValuePair<ApiDetail, AuthenticateResponse>(_apis[index], _authenticateResponses[index]);

        /// <summary>
        /// Gets a view that displays the data at the specified position in the data set.
        /// </summary>
        /// <param name="position">The position of the item within the adapter's data set of the item whose view we want.</param>
        /// <param name="convertView">The old view to reuse, if possible. Note: You should check that this view is non-null and of an appropriate type before using.</param>
        /// <param name="parent">The parent that this view will eventually be attached to.</param>
        /// <returns>
        /// A View corresponding to the data at the specified position.
        /// </returns>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The recycled view is reused without a type check; this is sound only while every row
            // uses generic_search_result_row.
            var view = convertView ?? ((Activity)_context).LayoutInflater.Inflate(Resource.Layout.generic_search_result_row, parent, false);
            var item = this[position];

            var assetName = view.FindViewById<TextView>(Resource.Id.txt_search_result);
            // Only the API name is shown; the token is not displayed.
            assetName.Text = item.Key.Name;

            return view;
        }
    }
}
