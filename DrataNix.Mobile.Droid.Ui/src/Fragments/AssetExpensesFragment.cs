using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Asset expenses fragment
    /// </summary>
    /// <seealso cref="BaseAssetExpensesFragment" />
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetExpensesFragment : BaseAssetExpensesFragment
    { /// <summary>Initializes a new instance of the <see cref="AssetExpensesFragment"/> class.</summary>
      /// <param name="parentContext">The parent context.</param>
      /// <param name="user">The user.</param>
        public AssetExpensesFragment(BaseActivity parentContext, User user)
            : base(parentContext, user)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="AssetExpensesFragment"/> class.</summary>
        public AssetExpensesFragment()
        {
        }

        /// <summary>
        /// Handles RefreshAssetExpenses_onRefreshed event
        /// </summary>
        /// <param name="assetExpenses">The asset expenses.</param>
        protected override void RefreshAssetExpenses_onRefreshed(List<AssetExpense> assetExpenses)
        {
            ((AssetExpensesActivity)ParentContext).AssetExpensesCount = assetExpenses.Count;
            // The activity's count is set before the base handler runs. ParentContext must be an
            // AssetExpensesActivity or this cast throws.
            base.RefreshAssetExpenses_onRefreshed(assetExpenses);
        }

    }
}
