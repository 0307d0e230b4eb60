/*
 * Connection layer to a printer device. It lists device names, starts on one by name, writes raw
 * bytes and stops, reporting state changes through an event.
 */
using System;
using System.Collections.Generic;

namespace DorvaRa.Core.Services.Printing
{
    /// <summary>
    /// None is the default (0); the others describe connection progress and printer conditions.
    /// </summary>
    public enum PrintingCommunicationState
    {
        None,
        HardFault,
        Connecting,
        Connected,
        DataSending,
        NeedPaper,
        WaitingState
    }
    
    public interface IPrintingCommunicationService: IDisposable
    {
        IEnumerable<string> Devices { get; }
        PrintingCommunicationState State { get; }
        event EventHandler<PrintingCommunicationStateChangedEventArgs> OnDeviceStatusChanged;
        /// <summary>
        /// Start and Write report success as a bool rather than throwing through the signature.
        /// </summary>
        bool Start(string deviceName);
        void Stop();
        bool Write(byte[] data);
    }
}
