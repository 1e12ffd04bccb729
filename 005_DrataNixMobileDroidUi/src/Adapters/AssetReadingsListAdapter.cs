/*
 * Shows asset readings as rows of capture time, odometer distance and run hours. The constructor
 * reads the authenticated user's number format and distance unit once, so every row uses those
 * settings until a new adapter is created. Refresh only swaps the list and redraws the rows.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Unity;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetReadingsListAdapter : BaseAdapter<AssetReading>
    {
        readonly BaseActivity _context;
        readonly System.Globalization.NumberFormatInfo _nfi;
        readonly bool _useImperial;
        List<AssetReading> _list;

        public AssetReadingsListAdapter(BaseActivity context, List<AssetReading> list)
        {
            _context = context;
            _list = list;
            var userProvider = Unity.Container.Resolve<IUserProvider>();
            _nfi = userProvider.GetAuthenticatedUser()?.NumberFormatInfo;
            _useImperial = userProvider.GetAuthenticatedUser().UseImperialDistance;
        }

        public override int Count => _list.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override AssetReading this[int index] => _list[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.AssetReadingsListItem, parent, false);
            var element = this[position];


            // Date and time use fixed en-GB patterns rather than the user's number format, so the
            // day comes before the month whatever the device locale.
            var dateTime = $"{element.TimeUtc.ToLocalTime().ToString("d", new System.Globalization.CultureInfo("en-GB"))} - {element.TimeUtc.ToLocalTime().ToString("t", new System.Globalization.CultureInfo("en-GB"))}";

            // Meters are divided into kilometers and then converted to miles if the user prefers
            // imperial; a missing reading counts as 0. For example, 12000 meters shows as "12.0
            // km".
            var odoReading = _useImperial ? UnitConverters.KilometersToMiles((element.OdometerReadingMeters ?? 0) / 1000) : (element.OdometerReadingMeters ?? 0) / 1000;
            var distanceUnit = _useImperial ? "mi" : "km";
            // A zero result, including a missing reading, shows a dash instead of "0.0 km".
            var odoDisplayValue = odoReading == 0 ? "–" : odoReading.ToString("0.0", _nfi) + " " + distanceUnit;


            // Seconds are divided by 3600.0 to give hours with one decimal, so 5400 seconds reads
            // "1.5 h"; a null or zero reading shows a dash.
            var runDuration = element.RunHourReadingSeconds != 0 && element.RunHourReadingSeconds != null ? ((element.RunHourReadingSeconds ?? 0) / 3600.0).ToString("0.0", _nfi) + " h" : "–";

            view.FindViewById<TextView>(Resource.Id.CapturedDateTime).Text = dateTime;
            view.FindViewById<TextView>(Resource.Id.DistanceText).Text = odoDisplayValue;
            view.FindViewById<TextView>(Resource.Id.DurationText).Text = runDuration;

            return view;
        }

        public void Refresh(List<AssetReading> list)
        {
            _list = list;
            NotifyDataSetChanged();
        }

        public AssetReading ElementAt(int position)
        {
            return _list[position];
        }
    }
}
