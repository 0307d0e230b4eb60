/*
 * Exposes Bluetooth printing through one ConnectingThread at a time: Start looks up a bonded
 * device by name and starts its connect loop, the thread's state events are forwarded as this
 * service's OnDeviceStatusChanged, and Write hands data to the thread. Stop, which Dispose also
 * runs, unhooks and stops the thread and clears the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using NGuard;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Droid.Services.Printing
{
    public class PrintingCommunicationService : IPrintingCommunicationService, IDisposable
    {
        #region Fields

        ConnectingThread connectingThread;

        #endregion

        #region Properties

        BluetoothAdapter mBtAdapter => BluetoothAdapter.DefaultAdapter;

        /// <summary>
        /// Empty when the device has no Bluetooth adapter or it is off; otherwise the names of the
        /// bonded devices, which Start matches against.
        /// </summary>
        public IEnumerable<string> Devices => mBtAdapter == null || !mBtAdapter.IsEnabled ? Enumerable.Empty<string>() : mBtAdapter.BondedDevices.Select(device => device.Name);

        public PrintingCommunicationState State
        {
            get
            {
                // Any live connecting thread that is not connected is reported as Connecting,
                // including while it waits to retry.
                if (connectingThread != null)
                    return connectingThread.IsConnected ? PrintingCommunicationState.Connected : PrintingCommunicationState.Connecting;
                else
                    return PrintingCommunicationState.None;
            }
        }

        #endregion

        #region Actions

        public PrintingCommunicationService()
        {
            connectingThread = null;
        }

        #endregion

        #region Events

        public event EventHandler<PrintingCommunicationStateChangedEventArgs> OnDeviceStatusChanged;

        #endregion

        #region Methods

        public void Dispose() => Stop();

        private void ChangeDeviceStatus(object sender, PrintingCommunicationStateChangedEventArgs e) => OnDeviceStatusChanged?.Invoke(sender, e);

        public bool Start(string deviceName)
        {
            Guard.Requires<string>(deviceName, nameof(deviceName));

            // None is raised before any check, so listeners are reset even when Start returns
            // false.
            ChangeDeviceStatus(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.None));

            if (mBtAdapter == null || !mBtAdapter.IsEnabled)
                return false;

            // An earlier thread is stopped, unsubscribed and dropped before its replacement is
            // created, leaving only one loop touching a device.
            Stop();

            // The name must match exactly, case included; the first bonded device with that name
            // is used.
            var device = mBtAdapter.BondedDevices.FirstOrDefault(x => deviceName.Equals(x.Name));
            if (device == null)
                return false;

            connectingThread = new ConnectingThread(owner: this, device: device);
            connectingThread.OnDeviceStatusChanged += ChangeDeviceStatus;
            // Start returns at once; connection progress arrives only as status events.
            connectingThread.Start();

            return true;
        }

        public void Stop()
        {
            ChangeDeviceStatus(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.None));

            if (connectingThread != null)
            {
                // Unhooking before Stop keeps the old thread's closing events from reaching
                // listeners.
                connectingThread.OnDeviceStatusChanged -= ChangeDeviceStatus;
                connectingThread.Stop();
                connectingThread = null;
            }
        }

        public bool Write(byte[] data)
        {
            // true only means a thread exists: the data is dropped if the socket is not connected,
            // and sending finishes after this returns.
            if (connectingThread == null)
                return false;

            connectingThread.Write(data);

            return true;
        }

        #endregion
    }
}
