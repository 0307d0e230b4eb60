/*
 * Declares the delegate shapes for background work, one each for doing the work, reporting
 * completion and reporting progress, all taking a sender and event arguments.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorvaRa.Core.BackgrounWorker
{
    /// <summary>
    /// DoWorkEventArgs here binds to the class in this namespace, which takes precedence over the
    /// System.ComponentModel type of that name.
    /// </summary>
    public delegate void DoWorkEventHandler(Object sender, DoWorkEventArgs e);
    public delegate void RunWorkerCompletedEventHandler(Object sender, RunWorkerCompletedEventArgs e);
    public delegate void ProgressChangedEventHandler(Object sender, ProgressChangedEventArgs e);
}
