/*
 * Defines the argument objects for background-work handlers. One carries the input and receives
 * the result while allowing cancellation. The other reports the result, error and cancelled flag
 * when the work finishes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorvaRa.Core.BackgrounWorker
{
    /// <summary>
    /// Inherits Cancel from CancelEventArgs, so a handler can flag that the work stopped early.
    /// </summary>
    public class DoWorkEventArgs : CancelEventArgs
    {
        private Object result;
        private Object argument;

        public DoWorkEventArgs(Object argument)
        {
            this.argument = argument;
        }

        public Object Argument
        {
            get { return argument; }
        }

        public Object Result
        {
            get { return result; }
            set { result = value; }
        }
    }

    public class RunWorkerCompletedEventArgs : AsyncCompletedEventArgs
    {
        private Object result;

        public Object Result
        {
            // RaiseExceptionIfNecessary throws when Error is set or the work was cancelled, so
            // callers check those before reading Result.
            get { RaiseExceptionIfNecessary(); return result; }
        }

        public new Object UserState
        {
            get { return base.UserState; }
        }

        /// <summary>
        /// UserState is always null, because null is passed to the base constructor.
        /// </summary>
        public RunWorkerCompletedEventArgs(Object result, Exception error, bool cancelled) : base(error, cancelled, null)
        {
            this.result = result;
        }
    }
}
