/*
 * Lists the telemetry readings for a single IO mapping under one sticky header, formatting each
 * raw value by the mapping's kind. Digital mappings test one bit of the value and show the active
 * or inactive state name. Analog and general mappings scale the value linearly and show it with
 * the mapping's number of decimals. The header names the columns and adds the unit for analog or
 * general mappings. A formatting error in a row opens a dialog whose callback logs it, and the row
 * keeps whatever value text it already had.
 */
using System;
using System.Collections.Generic;
using Android.Widget;
using Android.Views;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class TelemetryDataListAdapter : BaseAdapter<AssetIOData>, StickyListHeaders.IStickyListHeadersAdapter
    {

        /// <summary>
        /// Resolved eagerly in the constructor, unlike PlatformUi, which is resolved on first use.
        /// </summary>
        private IAssetTelemetryProvider _assetTelemetryProvider;
        private IPlatformUi _platformUi;

        /// <summary>
        /// Added to the digital mapping's Id to get the bit index. An Id of 130 reads bit 2, and
        /// any Id outside 128 to 159 makes GetFlag throw.
        /// </summary>
        private const int DigitalIdOffset = -128;

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        private readonly BaseActivity _context;
        private readonly AssetIOBaseMap _ioMap;
        private readonly List<AssetIOData> _list;

        public TelemetryDataListAdapter(BaseActivity context, AssetIOBaseMap ioMap, List<AssetIOData> list)
        {
            _context = context;
            _ioMap = ioMap;
            _list = list;
            _assetTelemetryProvider = Infrastructure.Unity.Container.Resolve<IAssetTelemetryProvider>();
        }

        public override int Count { get { return _list.Count; } }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override AssetIOData this[int index] { get { return _list[index]; } }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;

            var view = convertView;
            var ioData = this[position];

            if (view != null)
            {
                holder = view.Tag as ItemViewHolder;
            }

            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.TelemetryDataListItemLayout, parent, false);
                holder.DateTime = view.FindViewById<TextView>(Resource.Id.IODateTimeTextView);
                holder.Value = view.FindViewById<TextView>(Resource.Id.IOValueTextView);
                view.Tag = holder;
            }

            // Shows the en-GB short date and a 24-hour time with seconds. DateTimeLocal must have
            // a value, since this line runs outside the try block.
            holder.DateTime.Text = ioData.DateTimeLocal.Value.ToString("d", new System.Globalization.CultureInfo("en-GB")) + " " + ioData.DateTimeLocal.Value.ToString("HH:mm:ss", new System.Globalization.CultureInfo("en-GB"));

            try
            {
                if (_assetTelemetryProvider.IsAssetIOMapDigital(_ioMap))
                {
                    bool flag = GetFlag(ioData.Value, _ioMap.Id + DigitalIdOffset);

                    // XOR with InvertStates flips the meaning, so a set bit shows the inactive
                    // name when InvertStates is true.
                    holder.Value.Text = (flag ^ _ioMap.DigitalMap.InvertStates.Value) ? _ioMap.DigitalMap.ActiveStateName : _ioMap.DigitalMap.InactiveStateName;
                }
                else if (_assetTelemetryProvider.IsAssetIOMapAnalog(_ioMap))
                {
                    // Linear scaling: a factor of 0.5, an offset of 10 and a raw value of 40 give
                    // 30, and Decimals of 2 formats it as "30.00", with the current culture's
                    // separator.
                    var conv = (_ioMap.AnalogMap.ConversionFactor.Value * ioData.Value) + _ioMap.AnalogMap.ConversionOffset.Value;
                    holder.Value.Text = conv.ToString($"F{_ioMap.AnalogMap.Decimals.Value}");
                }
                else
                {
                    // Any mapping that is neither digital nor analog uses the general map's
                    // factor, offset and decimals.
                    var conv = (_ioMap.GeneralMap.ConversionFactor.Value * ioData.Value) + _ioMap.GeneralMap.ConversionOffset.Value;
                    holder.Value.Text = conv.ToString($"F{_ioMap.GeneralMap.Decimals.Value}");
                }
            }
            catch (Exception ex)
            {
                // Catches missing map parts or an out-of-range bit index. The row is still
                // returned, and a recycled row may keep its old value text.
                PlatformUi.ShowInformation(_context, "Unable to load value for telemetry data list item. Please try again.", "Error", () => { _context.LogExceptionAndContinue(ex); });
            }

            return view;
        }

        // Because FindViewById calls are expensive, smooth scrolling can be achieved by avoiding FindViewById calls
        // when the View is rebuilt after it was at first created - as is the case with scrolling
        private class ItemViewHolder : Java.Lang.Object
        {
            public TextView DateTime { get; set; }
            public TextView Value { get; set; }
        }

        // Because FindViewById calls are expensive, smooth scrolling can be achieved by avoiding FindViewById calls
        // when the View is rebuilt after it was at first created - as is the case with scrolling
        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView DateText { get; set; }
            public TextView EmptyText { get; set; }
            public TextView ValueText { get; set; }
        }

        public long GetHeaderId(int position)
        {
            // Every position returns the same id, so all rows share a single header.
            return Resource.Id.EmptyTextView;
        }

        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;
            if (convertView == null)
            {
                holder = new HeaderViewHolder();
                convertView = _context.LayoutInflater.Inflate(Resource.Layout.TelemetryDataListHeaderLayout, parent, false);
                holder.DateText = convertView.FindViewById<TextView>(Resource.Id.DateLabelTextView);
                holder.ValueText = convertView.FindViewById<TextView>(Resource.Id.ValueLabelTextView);
                holder.EmptyText = convertView.FindViewById<TextView>(Resource.Id.EmptyTextView);
                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }
            holder.DateText.Text = "Datetime";
            holder.ValueText.Text = "Value";

            // The unit is added only for a mapping that is purely analog or purely general, so a
            // unit of V gives "Value [V]". Digital mappings get no unit.
            if (_assetTelemetryProvider.IsAssetIOMapAnalog(_ioMap) && !_assetTelemetryProvider.IsAssetIOMapDigital(_ioMap) && _ioMap.AnalogMap.Unit != null)
            {
                holder.ValueText.Text = holder.ValueText.Text + " [" + _ioMap.AnalogMap.Unit + "]";
            }
            else if (!_assetTelemetryProvider.IsAssetIOMapAnalog(_ioMap) && !_assetTelemetryProvider.IsAssetIOMapDigital(_ioMap) && _ioMap.GeneralMap.Unit != null)
            {
                holder.ValueText.Text = holder.ValueText.Text + " [" + _ioMap.GeneralMap.Unit + "]";
            }

            holder.EmptyText.Text = string.Empty;
            return convertView;
        }

        public AssetIOData ElementAt(int position)
        {
            return _list[position];
        }

        private static bool GetFlag(int data, int bit)
        {
            // Only bits 0 to 31 of the int can be tested. 1 << bit selects a single bit, so data 5
            // with bit 2 gives true and with bit 1 gives false.
            if (bit < 0 || bit > 31)
            {
                throw new ArgumentOutOfRangeException("bit");
            }
            return (data & (1 << bit)) != 0;
        }
    }
}
