using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    [Android.App.Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class AssetExpensesFragment : BaseAssetExpensesFragment
    {
        public AssetExpensesFragment(BaseActivity parentContext, User user) : base(parentContext, user)
        {

        }

        /// <summary>
        ///     Public constructor used for
        ///     instantiating fragments when
        ///     configuration changes
        /// </summary>
        public AssetExpensesFragment()
        {

        }

        /// <summary>
        ///     Callback fired when the asset expenses have
        ///     been refreshed
        /// </summary>
        /// <param name="assetExpenses"></param>
        protected override void RefreshAssetExpenses_onRefreshed(List<AssetExpense> assetExpenses)
        {
            ((AssetExpensesActivity)ParentContext).AssetExpensesCount = assetExpenses.Count;
            base.RefreshAssetExpenses_onRefreshed(assetExpenses);
        }
    }
}
