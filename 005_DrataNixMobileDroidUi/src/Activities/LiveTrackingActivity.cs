using Android.App;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme")]
    public class LiveTrackingActivity : BaseActivity
    {
    }
}
