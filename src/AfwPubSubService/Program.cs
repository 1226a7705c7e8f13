/*
 * Runs the service: it loads constants and settings, prepares the local SQLite store and starts
 * the pull thread, then blocks until Ctrl+C or SIGTERM arrives and stops the pull thread before
 * returning.
 */
using AfwPubSubService.Helpers;
using AfwPubSubService.Models;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AfwPubSubService
{
    static class Program
    {
        static void Main()
        {
            AppConstants.InitAppConstants();
            Settings.LoadConfig();
            SQLiteUtility.InitialiseDB();
            PullThread.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // Setting Cancel keeps the runtime from ending the process at once, so control returns
            // from WaitOne and PullThread.Stop still runs.
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            {
                stop.WaitOne();
            }
            PullThread.Stop();
        }
    }
}
