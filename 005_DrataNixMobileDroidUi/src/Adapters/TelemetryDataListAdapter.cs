/*
 * Lists the telemetry values of one asset input under a single sticky header of column titles.
 * Each row turns a raw reading into text through the input map: a digital map picks the active or
 * inactive state name from one bit of the value, and an analog map scales and rounds the value.
 * Rows and the header reuse recycled views through holder objects stored in each view's Tag. If
 * turning a value into text fails, an information dialog is shown with a callback that logs the
 * exception, and the row keeps its previous value text.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class TelemetryDataListAdapter : BaseAdapter<AssetIOData>,  IStickyListHeadersAdapter
    {
        private IAssetTelemetryProvider _assetTelemetryProvider;
        private IPlatformUi _platformUi;
        private readonly BaseActivity _context;
        private readonly AssetIOBaseMap _ioMap;
        private readonly List<AssetIOData> _list;
        /// <summary>
        /// Added to the map Id to get the bit to test, so an Id of 130 tests bit 2.
        /// </summary>
        private const int DigitalIdOffset = -128;

        /// <summary>
        /// Resolved from the container only on first use and kept afterwards.
        /// </summary>
        public IPlatformUi PlatformUi =>
            _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public TelemetryDataListAdapter(BaseActivity context, AssetIOBaseMap ioMap, List<AssetIOData> list)
        {
            _context = context;
            _ioMap = ioMap;
            _list = list;
            _assetTelemetryProvider = Unity.Container.Resolve<IAssetTelemetryProvider>();
        }

        public override int Count => _list.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override AssetIOData this[int index] => _list[index];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ItemViewHolder holder = null;

            var view = convertView;
            var element = this[position];

            if (view != null)
            {
                // A recycled view whose Tag is not an ItemViewHolder is treated as if there were
                // no view, and a new one is inflated.
                holder = view.Tag as ItemViewHolder;
            }

            if (holder == null)
            {
                holder = new ItemViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.TelemetryDataListItem, parent, false);

                holder.DateTime = view.FindViewById<TextView>(Resource.Id.telemetryDataLiTv1);
                holder.Value = view.FindViewById<TextView>(Resource.Id.telemetryDataLiTv2);

                view.Tag = holder;
            }

            // The stored local time is formatted with fixed en-GB patterns, down to the second.
            holder.DateTime.Text = $"{element.DateTimeLocal.Value.ToString("d", new System.Globalization.CultureInfo("en-GB"))} {element.DateTimeLocal.Value.ToString("HH:mm:ss", new System.Globalization.CultureInfo("en-GB"))}";

            try
            {
                string value;

                if (_assetTelemetryProvider.IsAssetIOMapDigital(_ioMap))
                {
                    var invertStates = _ioMap.DigitalMap.InvertStates.Value;
                    // The bit says whether the input is on, and InvertStates flips that result.
                    // With Id 130, a value of 4 is active unless the states are inverted.
                    var isActive = GetFlag(element.Value, _ioMap.Id + DigitalIdOffset) ? !invertStates : invertStates;

                    value = isActive ? _ioMap.DigitalMap.ActiveStateName : _ioMap.DigitalMap.InactiveStateName;
                }
                else
                {
                    // Applies linear scaling and then a fixed number of decimals: a factor of 0.1,
                    // an offset of 0 and 1 decimal turn a raw 235 into "23.5".
                    var convertedValue = _ioMap.AnalogMap.ConversionFactor.Value * element.Value + _ioMap.AnalogMap.ConversionOffset.Value;

                    value = convertedValue.ToString($"F{_ioMap.AnalogMap.Decimals.Value}");
                }

                holder.Value.Text = value;
            }
            catch (Exception e)
            {
                PlatformUi.ShowInformation(_context, "Unable to load value for telemetry data list item. Please try again.", "Error", () =>
                {
                    _context.LogExceptionAndContinue(e);
                });
            }
            
            return view;
        }

        public long GetHeaderId(int position)
        {
            // Returning the same id for every position makes all rows share one header.
            return Resource.Id.tdloHeaderValue;
        }

        public View GetHeaderView(int position, View convertView, ViewGroup parent)
        {
            HeaderViewHolder holder;

            if (convertView == null)
            {
                holder = new HeaderViewHolder();

                convertView = _context.LayoutInflater.Inflate(Resource.Layout.TelemetryDataListHeader, parent, false);

                holder.DateText = convertView.FindViewById<TextView>(Resource.Id.tdlHeaderDateTime);
                holder.ValueText = convertView.FindViewById<TextView>(Resource.Id.tdlHeaderValue);
                holder.EmptyText = convertView.FindViewById<TextView>(Resource.Id.tdloHeaderValue);

                convertView.Tag = holder;
            }
            else
            {
                holder = (HeaderViewHolder)convertView.Tag;
            }


            holder.DateText.Text = "Datetime";
            holder.ValueText.Text = "Value";

            // The unit is appended only for analog inputs that have one, for example "Value [V]".
            if (!_assetTelemetryProvider.IsAssetIOMapDigital(_ioMap) && _ioMap.AnalogMap.Unit != null)
            {
                holder.ValueText.Text += $" [{_ioMap.AnalogMap.Unit}]";
            }

            // The third header field is cleared on every bind.
            holder.EmptyText.Text = string.Empty;

            return convertView;
        }

        public AssetIOData ElementAt(int position)
        {
            return _list[position];
        }

        private static bool GetFlag(int data, int bit)
        {
            // Bits outside 0 to 31 cannot be shifted into an int mask; the exception is caught in
            // GetView.
            if ((bit < 0) || (31 < bit))
                throw new ArgumentOutOfRangeException("bit");

            int flag = (1 << bit);
            return (data & flag) != 0;
        }

        /// <summary>
        /// Holders extend Java.Lang.Object so they can be stored in a view's Tag.
        /// </summary>
        private class ItemViewHolder : Java.Lang.Object
        {
            public TextView DateTime { get; set; }
            public TextView Value { get; set; }
        }

        private class HeaderViewHolder : Java.Lang.Object
        {
            public TextView DateText { get; set; }
            public TextView EmptyText { get; set; }
            public TextView ValueText { get; set; }
        }
    }
}
