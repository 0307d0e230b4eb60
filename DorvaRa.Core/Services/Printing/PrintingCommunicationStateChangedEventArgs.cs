/*
 * Carries the new printer communication state to handlers of a state-change event; the state is
 * set once, at construction, and only read afterwards.
 */
using System;

namespace DorvaRa.Core.Services.Printing
{
    public class PrintingCommunicationStateChangedEventArgs : EventArgs
    {
        private PrintingCommunicationState state;

        public PrintingCommunicationStateChangedEventArgs(PrintingCommunicationState state)
        {
            this.state = state;
        }

        public PrintingCommunicationState State => this.state;
    }
}
