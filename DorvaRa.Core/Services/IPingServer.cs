/*
 * Lifecycle of a disposable server worker with start, suspend, resume and an immediate request,
 * publishing received balances, login-required notices and server exceptions as events.
 */
using System;

namespace DorvaRa.Core.Services
{
    public delegate void LoginEventHandler(Object sender, EventArgs args);

    /// <summary>
    /// Unlike IPaymentsSynchronizeWorker it has no Stop, so Dispose is its only shutdown member.
    /// </summary>
    public interface IPingServer: IDisposable
    {
        event EventHandler<BalanceRecievedEventArgs> OnBalanceRecieved;
        event LoginEventHandler OnRequiredLogin;
        event EventHandler<ServerExceptionEventArgs> OnServerException;
        void Start();
        void Suspend();
        void Resume();
        void ImmediateRequest();
    }
}
