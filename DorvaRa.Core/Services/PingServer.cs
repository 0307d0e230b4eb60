/*
 * Polls the server balance in a background loop and reports each outcome through one of three
 * events. A float result gives the balance, a ServerUri result asks for a login, and an exception
 * is passed on. The first request comes 2 seconds after Start and later ones every minute, or five
 * minutes after a balance arrives. Suspend, Resume and ImmediateRequest set flags and cancel the
 * current wait through delayToken, which the loop replaces after each cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorvaRa.Core.ServerUtils;

namespace DorvaRa.Core.Services
{
    public class BalanceRecievedEventArgs : EventArgs
    {
        private float balance;

        public BalanceRecievedEventArgs(float balance)
        {
            this.balance = balance;
        }

        public float Balance => this.balance;
    }

    public class ServerExceptionEventArgs : EventArgs
    {
        private Exception exception;

        public ServerExceptionEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        public Exception Exception => this.exception;
    }

    public class PingServer : IPingServer, IDisposable
    {
        private bool cancel;
        private bool suspend;
        private bool resumed;
        private readonly IServerCommands serverCommands;
        private CancellationTokenSource delayToken;

        public event EventHandler<BalanceRecievedEventArgs> OnBalanceRecieved;
        public event LoginEventHandler OnRequiredLogin;
        public event EventHandler<ServerExceptionEventArgs> OnServerException;

        public PingServer(IServerCommands serverCommands)
        {
            this.serverCommands = serverCommands;
            this.cancel = false;
            this.suspend = false;
            this.resumed = false;
        }

        #region IDisposable Support
        private bool disposedValue = false; // Для определения избыточных вызовов

        /// <summary>
        /// Disposing ends the loop by setting cancel and waking the wait; callers reach it only
        /// through the IDisposable interface.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.cancel = true;
                    if (delayToken != null)
                    {
                        this.delayToken.Cancel();
                    }
                }

                disposedValue = true;
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        void IDisposable.Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше в методе Dispose(bool disposing).
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Each call runs StartCore, which begins a loop and stores a new token source in
        /// delayToken.
        /// </summary>
        public void Start()
        {
            this.StartCore();
        }

        /// <summary>
        /// The running timed wait is not cut short; the request after it still runs, and only later
        /// waits are unlimited.
        /// </summary>
        public void Suspend()
        {
            this.suspend = true;
        }

        /// <summary>
        /// Wakes a suspended loop, but that pass skips its request and goes into a full wait, so no
        /// request is made at once.
        /// </summary>
        public void Resume()
        {
            if (suspend)
            {
                suspend = false;
                resumed = true;
                if (this.delayToken != null)
                {
                    this.delayToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Unlike Resume, this clears suspend without setting resumed, so the loop sends a request
        /// as soon as it wakes and stays unsuspended.
        /// </summary>
        public void ImmediateRequest()
        {
            if (suspend)
            {
                suspend = false;
            }
            if (this.delayToken != null)
            {
                this.delayToken.Cancel();
            }
        }

        private async void StartCore()
        {
            int loopPeriod = 2000;
            int iterNum = 0;
            this.delayToken = new CancellationTokenSource();

            try
            {
                while (!this.cancel)
                {
                    ++iterNum;
                    try
                    {
                        // A delay of -1 has no limit, so the wait ends only through the token.
                        await Task.Delay(this.suspend ? -1 : loopPeriod, this.delayToken.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        this.delayToken.Dispose();
                        // A cancelled source cannot be reused, so a fresh one serves the next
                        // wait.
                        this.delayToken = new CancellationTokenSource();
                    }

                    if (this.cancel)
                    {
                        break;
                    }

                    // After the first 2-second wait the period becomes one minute until a result
                    // changes it.
                    if (loopPeriod == 2000)
                        loopPeriod = 60000;

                    if (resumed)
                    {
                        resumed = false;
                        // A pass woken by Resume makes no request and goes back to waiting for the
                        // current period.
                        continue;
                    }

                    try
                    {
                        // Result types other than float and ServerUri raise no event and keep the
                        // current period.
                        object result = await this.serverCommands.BalanceAsync();
                        if (result is float)
                        {
                            this.RaiseBalanceRecievedEvent((float)result);
                            // A received balance slows polling to five minutes.
                            loopPeriod = 300000;
                        }
                        else if(result is ServerUri)
                        {
                            RaiseRequiredLoginEvent();
                            // A login request sets polling back to once a minute.
                            loopPeriod = 60000;
                        }
                    }
                    catch (Exception exc)
                    {
                        // The period stays as it was after an exception, so polling goes on at its
                        // last rate.
                        RaiseServerExceptionEvent(exc);
                    }
                }
            }
            finally
            {
                this.delayToken.Dispose();
            }
        }

        protected virtual void RaiseBalanceRecievedEvent(float balance)
        {
            OnBalanceRecieved?.Invoke(this, new BalanceRecievedEventArgs(balance));
        }

        protected virtual void RaiseRequiredLoginEvent()
        {
            OnRequiredLogin?.Invoke(this, new EventArgs());
        }

        protected virtual void RaiseServerExceptionEvent(Exception exception)
        {
            OnServerException?.Invoke(this, new ServerExceptionEventArgs(exception));
        }
    }
}
