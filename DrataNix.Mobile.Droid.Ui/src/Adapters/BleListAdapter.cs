/*
 * Lists discovered Bluetooth LE devices, showing each device's name and, as hex, the first two
 * bytes of its manufacturer-specific advertisement data. When a device has no name, those two
 * bytes are compared with the prefixes in BlePayloads to pick a display label. Each row keeps its
 * text views in a ViewHolder stored on the view's Tag. Refresh replaces the device list and
 * redraws.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.Views;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Adapters
{
    public class BleListAdapter : BaseAdapter<IDevice>
    {
        private readonly BaseActivity _context;

        private List<IDevice> _devices;

        private IPlatformUi _platformUi;

        /// <summary>
        /// Resolved from the Unity container on first access and cached after that.
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public BleListAdapter(BaseActivity context, List<IDevice> devices)
        {
            _context = context;
            _devices = devices;
        }

        public override int Count { get { return GetCount(); } }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override IDevice this[int index] { get { return _devices[index]; } }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;
            var view = convertView;

            if (view != null)
            {
                holder = view.Tag as ViewHolder;
            }

            // A recycled view whose Tag is not a ViewHolder is treated like no view, so a new row
            // is inflated.
            if (holder == null)
            {
                holder = new ViewHolder();
                view = _context.LayoutInflater.Inflate(Resource.Layout.BluetoothDeviceListItemLayout, parent, false);
                holder.Name = view.FindViewById<TextView>(Resource.Id.DeviceNameTextView);
                holder.Type = view.FindViewById<TextView>(Resource.Id.DeviceTypeTextView);
                view.Tag = holder;
            }

            var adapter = this[position];

            if (!string.IsNullOrWhiteSpace(adapter.Name))
            {
                holder.Name.Text = adapter.Name;
            }
            else
            {
                // A blank or whitespace-only name shows N/A unless the advertisement data below
                // matches one of the known prefixes.
                holder.Name.Text = "N/A";
            }

            // Cleared first because a recycled row may still show the previous device's hex.
            holder.Type.Text = string.Empty;

            foreach (var adv in adapter.AdvertisementRecords)
            {
                if (adv.Type == Plugin.BLE.Abstractions.AdvertisementRecordType.ManufacturerSpecificData)
                {
                    // Only the first two bytes are kept. Shorter data yields fewer bytes and will
                    // not match any prefix.
                    var adData = adv.Data.Take(2).ToArray();

                    holder.Type.Text = adData.ToHexString();

                    // This test uses IsNullOrEmpty, unlike the IsNullOrWhiteSpace test above. A
                    // whitespace-only name therefore goes on to the prefix match and can be
                    // replaced by a label.
                    if (!string.IsNullOrEmpty(adapter.Name))
                    {
                        break;
                    }
                    else if (adData.SequenceEqual(Common.Utilities.BlePayloads.ValvaLorManufacturer))
                    {
                        holder.Name.Text = "ValvaLor Device";
                        break;
                    }
                    else if (adData.SequenceEqual(Common.Utilities.BlePayloads.iBeaconManufacturer))
                    {
                        holder.Name.Text = "Generic Apple Device";
                        break;
                    }
                    else if (adData.SequenceEqual(Common.Utilities.BlePayloads.EddystoneManufacturer))
                    {
                        holder.Name.Text = "Eddystone";
                        break;
                    }
                    // The loop stops at the first manufacturer-specific record whether it matched
                    // or not, so later records never change the row.
                    break;
                }
            }

            // Records which position the holder currently shows.
            holder.Position = position;

            return view;
        }

        private int GetCount()
        {
            // A null or empty list counts as zero rows, so the indexer is never called on it.
            if (_devices != null && _devices.Count > 0)
            {
                return _devices.Count;
            }
            else
            {
                return 0;
            }
        }

        public void Refresh(List<IDevice> devices)
        {
            _devices = devices;

            NotifyDataSetChanged();
        }

        // Because FindViewById calls are expensive, smooth scrolling can be achieved by avoiding FindViewById calls
        // when the View is rebuilt after it was at first created - as is the case with scrolling
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Name { get; set; }
            public TextView Type { get; set; }
            public int Position { get; set; }
        }
    }
}
