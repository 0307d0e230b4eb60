/*
 * Keeps a Bluetooth RFCOMM link to one bonded device open on a background async loop and reports
 * its state through events. StartCore repeats a cycle of waiting, creating the socket, connecting
 * and one read, and picks the next wait from the step where the cycle failed. Stop sets the cancel
 * flag, cuts any pending wait and closes the socket, which ends the loop. Write sends on the same
 * socket independently of the loop, and every close path resets mmSocket to null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.IO;
using Java.Util;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Droid.Services.Printing
{
    internal class ConnectingThread
    {
        private readonly BluetoothDevice device;
        private readonly PrintingCommunicationService owner;
        bool cancel;

        private CancellationTokenSource delayToken;


        private BluetoothSocket mmSocket;
        private int changeStatusDelaying;

        public event EventHandler<ServerExceptionEventArgs> OnServerException;
        public event EventHandler<PrintingCommunicationStateChangedEventArgs> OnDeviceStatusChanged;

        private BluetoothAdapter mBtAdapter => BluetoothAdapter.DefaultAdapter;

        /// <summary>
        /// The well-known Serial Port Profile UUID, used to open the RFCOMM socket.
        /// </summary>
        private static UUID MY_UUID = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");



        public ConnectingThread(PrintingCommunicationService owner, BluetoothDevice device)
        {
            this.device = device;
            this.owner = owner;
            cancel = false;
            mmSocket = null;
            RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.None));
        }

        public void Start() => StartCore();

        public void Stop()
        {
            cancel = true;
            // Cancelling the pending Task.Delay makes TaskDelay return at once, so the loop sees
            // cancel without waiting out its delay.
            if (!(delayToken is null) && !delayToken.IsCancellationRequested)
                delayToken.Cancel();

            CloseSocket();
            RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.None));
        }

        private async Task<bool> TaskDelay(int millisecondsDelay)
        {
            try { await Task.Delay(millisecondsDelay, delayToken.Token); }
            catch (TaskCanceledException)
            {
                // The cancelled source is replaced so a later wait has a fresh token; the return
                // value alone tells the caller whether to go on.
                delayToken.Dispose();
                delayToken = new CancellationTokenSource();
            }

            return !cancel;
        }

        private async void StartCore()
        {
            // Next wait in ms: 1000 after a socket-creation or read failure, 3000 after a failed
            // connect, 100 after a successful read; for example a refused connect waits 3 s before
            // the next attempt.
            int repeatDelay = 500;
            delayToken = new CancellationTokenSource();

            try
            {
                while (!cancel)
                {
                    RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.Connecting));

                    if (!await TaskDelay(repeatDelay))
                        break;

                    var res = CreateSocket();
                    if (!res) { repeatDelay = 1000; continue; }

                    res = await ConnectSocket();
                    if (!res) { repeatDelay = 3000; continue; }

                    res = await ListenSocket();
                    if (!res) { repeatDelay = 1000; continue; }

                    repeatDelay = 100;
                }
            }
            finally
            {
                // Runs however the loop exits, leaving the socket closed and None reported.
                CloseSocket();

                if (!delayToken.IsCancellationRequested)
                    delayToken.Cancel();

                delayToken.Dispose();
            }
        }

        private bool CreateSocket()
        {
            // An existing socket is kept, so a cycle after an empty read reuses it and
            // ConnectSocket skips connecting while it is still connected.
            if (mmSocket == null)
            {
                try
                {
                    mmSocket = device.CreateRfcommSocketToServiceRecord(MY_UUID);
                }
                catch (IOException ioex)
                {
                    RaiseServerExceptionEvent(ioex);
                    RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.HardFault));
                }
            }

            return mmSocket != null;
        }

        private async Task<bool> ConnectSocket()
        {
            if (IsConnected)
                return true;

            try { await mmSocket.ConnectAsync(); }
            catch (IOException ioex)
            {
                RaiseServerExceptionEvent(ioex);
                RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.HardFault));
                // Closing and clearing the failed socket makes the next cycle create a new one.
                CloseSocketCore();
            }

            return IsConnected; 
        }

        private async Task<bool> ListenSocket()
        {
            if (!IsConnected)
                return false;

            try
            {
                // Connected is raised before each read, so once per loop cycle while data keeps
                // arriving.
                RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.Connected));
                var buffer = new byte[256];
                // Waits until the device sends something; the bytes are discarded and only show
                // that the link is alive, while 0 bytes counts as a failure without closing the
                // socket.
                var result = await mmSocket.InputStream.ReadAsync(buffer, 0, buffer.Length);
                if (result > 0) return true;
                return false;
            }
            catch (IOException ioex)
            {
                RaiseServerExceptionEvent(ioex);
                CloseSocketCore();
                return false;
            }
        }

        private void CloseSocketCore()
        {
            if (mmSocket == null) return;

            try { mmSocket.Close(); }
            catch (IOException ioex)
            {
                RaiseServerExceptionEvent(ioex);
            }
            // Cleared even if Close threw, so IsConnected turns false and CreateSocket makes a new
            // socket.
            mmSocket = null;
        }

        private void CloseSocket()
        {
            RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.None));
            CloseSocketCore();
        }

        public bool IsConnected => mmSocket != null && mmSocket.IsConnected;

        /// <summary>
        /// async void: the caller returns before the data is sent, write errors reach
        /// OnServerException instead of the caller, and a write while disconnected is dropped
        /// silently.
        /// </summary>
        public async void Write(byte[] buffer)
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                // The first write and every fourth after it skip the DataSending/Connected
                // status pair.
                if (changeStatusDelaying % 4 != 0)
                {
                    RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.DataSending));
                }
                await mmSocket.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                // The listen loop may have closed and cleared the socket while the write was awaited.
                mmSocket?.OutputStream.Flush();
                if (changeStatusDelaying % 4 != 0)
                {
                    RaiseDeviceStatusChanged(this, new PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState.Connected));
                }
                // Counts only writes that finish; with a count of 1, 2 or 3 the status pair is
                // raised, with 0 or 4 it is not.
                ++changeStatusDelaying;
            }
            catch (IOException ioex)
            {
                RaiseServerExceptionEvent(ioex);
            }
        }

        protected virtual void RaiseServerExceptionEvent(Exception exception) => OnServerException?.Invoke(this, new ServerExceptionEventArgs(exception));

        /// <summary>
        /// The sender argument is ignored; handlers always receive this instance.
        /// </summary>
        private void RaiseDeviceStatusChanged(object sender, PrintingCommunicationStateChangedEventArgs e) => OnDeviceStatusChanged?.Invoke(this, e);
    }
}
