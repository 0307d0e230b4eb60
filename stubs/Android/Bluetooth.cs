// A plain stand-in for the Android/Java API, not rebuilt from Android: Android.Bluetooth with one
// device stand-in. The adapter is on or off as the host says at start and has one bonded printer;
// its RFCOMM socket connects, its read stays open as a silent printer's does (until Close, then
// Java.IO.IOException), and what is written is kept and handed to Written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Java.Util;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        readonly List<BluetoothDevice> bonded = new List<BluetoothDevice>();

        /// <summary>
        /// Always an adapter here, even when Bluetooth is off, and only Setup replaces it; on
        /// Android DefaultAdapter is null on a device that has no Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; private set; } = new BluetoothAdapter();

        public bool IsEnabled { get; internal set; }

        /// <summary>Empty while off, as on Android.</summary>
        public ICollection<BluetoothDevice> BondedDevices => IsEnabled ? bonded : new List<BluetoothDevice>();

        /// <summary>The host's part: a fresh adapter, on or off, with one bonded printer.</summary>
        public static BluetoothDevice Setup(bool enabled, string printerName)
        {
            var device = new BluetoothDevice(printerName);
            DefaultAdapter = new BluetoothAdapter { IsEnabled = enabled };
            DefaultAdapter.bonded.Add(device);
            return device;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string name) => Name = name;

        public string Name { get; }

        /// <summary>Every byte written to the device, in order.</summary>
        public readonly List<byte> Received = new List<byte>();

        /// <summary>Raised with each write, on the writer's thread.</summary>
        public event Action<byte[]> Written;

        internal void Write(byte[] data)
        {
            lock (Received) Received.AddRange(data);
            Written?.Invoke(data);
        }

        /// <summary>
        /// The UUID is ignored and every socket reaches this one device; on Android the UUID names
        /// the service record that connecting looks up on the remote device.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice device;
        readonly TaskCompletionSource<int> closed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal BluetoothSocket(BluetoothDevice device)
        {
            this.device = device;
            InputStream = new PrinterInput(this);
            OutputStream = new PrinterOutput(this);
        }

        public bool IsConnected { get; private set; }
        public Stream InputStream { get; }
        public Stream OutputStream { get; }

        public Task ConnectAsync()
        {
            // Connects at once while the adapter is on and the socket is not closed; on Android
            // connecting blocks until the link is made and also fails when the device is out of
            // range or switched off.
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled || closed.Task.IsCompleted)
                return Task.FromException(new Java.IO.IOException("read failed, socket might closed or timeout"));
            IsConnected = true;
            return Task.CompletedTask;
        }

        public void Close()
        {
            IsConnected = false;
            closed.TrySetException(new Java.IO.IOException("bt socket closed, read return: -1"));
        }

        sealed class PrinterInput : Stream
        {
            readonly BluetoothSocket socket;
            public PrinterInput(BluetoothSocket socket) => this.socket = socket;
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => socket.closed.Task.GetAwaiter().GetResult();
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => socket.closed.Task;
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        sealed class PrinterOutput : Stream
        {
            readonly BluetoothSocket socket;
            public PrinterOutput(BluetoothSocket socket) => this.socket = socket;
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (!socket.IsConnected) throw new Java.IO.IOException("Broken pipe");
                var data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                socket.device.Write(data);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }
        }
    }
}
