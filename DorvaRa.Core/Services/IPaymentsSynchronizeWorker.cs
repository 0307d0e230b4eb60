/*
 * Lifecycle of a disposable payments worker with start, suspend, resume, stop and an immediate
 * request, raising an event when remote payments update.
 */
using System;
using DorvaRa.Core.Models;

namespace DorvaRa.Core.Services
{
    public interface IPaymentsSynchronizeWorker: IDisposable
    {
        event EventHandler<RemotePaymentEventArgs> OnRemotePaymentUpdated;
        void Start();
        void Suspend();
        void Resume();
        void Stop();
        void ImmediateRequest();
    }
}
