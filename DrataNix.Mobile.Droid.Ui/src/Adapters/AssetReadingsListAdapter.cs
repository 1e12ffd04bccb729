/*
 * Fills list rows with asset readings, each showing the reading's local date and time, its
 * odometer value and its run hours. The constructor reads the number format and the
 * imperial-distance preference once, from the authenticated user, so later changes show only in a
 * new adapter. Refresh swaps in the list as given, without sorting it, and asks the view to
 * redraw.
 */
using System.Collections.Generic;
using Android.Widget;
using Android.Views;
using DrataNix.Api.Model;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Unity;
using DrataNix.Mobile.Common.Utilities;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class AssetReadingsListAdapter : BaseAdapter<AssetReading>
    {
        private readonly BaseActivity _context;
        private readonly System.Globalization.NumberFormatInfo _nfi;
        private readonly bool _useImperial;

        private List<AssetReading> _list;

        public AssetReadingsListAdapter(BaseActivity context, List<AssetReading> list)
        {
            _context = context;
            _list = list;
            // When no user is authenticated, _nfi stays null, so numbers format with the current
            // culture and distances default to kilometres.
            var userProvider = Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IUserProvider>();
            _nfi = userProvider.GetAuthenticatedUser()?.NumberFormatInfo;
            _useImperial = userProvider.GetAuthenticatedUser()?.UseImperialDistance ?? false;
        }

        public override int Count { get { return _list.Count; } }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override AssetReading this[int index] { get { return _list[index]; } }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.AssetReadingsListItemLayout, parent, false);
            var assetReading = this[position];

            // The date and the short time both use the en-GB culture whatever the device locale
            // is, giving day/month/year followed by a 24-hour hours:minutes time.
            var timeUtc = assetReading.TimeUtc.ToLocalTime().ToString("d", new System.Globalization.CultureInfo("en-GB")) + " - " + assetReading.TimeUtc.ToLocalTime().ToString("t", new System.Globalization.CultureInfo("en-GB"));
            // Meters become kilometres by dividing by 1000, and then miles when imperial is set. A
            // missing reading counts as zero, and 12,345 m gives 12.3 km.
            var odometerMiles = _useImperial ? UnitConverters.KilometersToMiles((double)assetReading.OdometerReadingMeters.GetValueOrDefault() / 1000) : ((double)assetReading.OdometerReadingMeters.GetValueOrDefault() / 1000);
            var odometerLabel = _useImperial ? "mi" : "km";
            // A zero distance, including a missing reading, shows a dash instead of 0.0.
            var odometerText = odometerMiles == 0 ? "–" : odometerMiles.ToString("0.0", _nfi) + " " + odometerLabel;
            // Seconds are divided by the seconds in an hour to give hours with one decimal, so
            // 5400 s gives 1.5 h. A null or zero reading shows a dash.
            var runhoursText = assetReading.RunHourReadingSeconds == 0 || assetReading.RunHourReadingSeconds == null ? "–" : (assetReading.RunHourReadingSeconds.GetValueOrDefault() / (double)Time.SecondsInHour).ToString("0.0", _nfi) + " h";

            view.FindViewById<TextView>(Resource.Id.TimeUtcTextView).Text = timeUtc;
            view.FindViewById<TextView>(Resource.Id.OdometerTextView).Text = odometerText;
            view.FindViewById<TextView>(Resource.Id.RunhoursTextView).Text = runhoursText;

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
