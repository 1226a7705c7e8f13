/*
 * Appends timestamped text entries to a fixed log file in the Windows temp folder, through three
 * overloads for a message, an exception, or both. Each call opens, appends to and closes the file
 * on its own. Any exception raised while writing is swallowed, so logging never throws back into
 * its callers.
 */
using System;
using System.IO;
using System.Threading;

namespace AfwPubSubService.Helpers
{

    /// <summary>
    /// Service for logging messages.
    /// </summary>
    class LogService
    {
        /// <summary>
        /// Logs message.
        /// </summary>
        /// <param name="LogMessage"> message body.</param>
        public static void Log(string LogMessage)
        {
            try
            {
                // Null, empty or whitespace-only messages are dropped without writing anything.
                if (!string.IsNullOrWhiteSpace(LogMessage))
                {
                    File.AppendAllText(@"C:\Windows\Temp\AfwPubSubLog.txt", "\n\n" + DateTime.UtcNow + "   :" + LogMessage);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="ex">exception.</param>
        public static void Log(Exception ex)
        {
            try
            {
                // A null ex throws inside the try and is swallowed, so nothing is written for it.
                File.AppendAllText(@"C:\Windows\Temp\AfwPubSubLog.txt", "\n\n" + DateTime.UtcNow + "   :" + ex.Message + " stck trace " + ex.StackTrace);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Logs message and exception.
        /// </summary>
        /// <param name="message">message body.</param>
        /// <param name="ex">exception.</param>
        public static void Log(string message, Exception ex)
        {
            // Writes only when both a message and an exception are given. Entries start with the
            // managed thread id, use local time rather than UTC, and include the full exception
            // text.
            if (ex != null && !string.IsNullOrWhiteSpace(message))
            {
                try
                {
                    File.AppendAllText(@"C:\Windows\Temp\AfwPubSubLog.txt", string.Concat(Thread.CurrentThread.ManagedThreadId, " ~ ", DateTime.Now, " ~ ", message, Environment.NewLine, ex, Environment.NewLine));
                }
                catch (Exception e)
                {

                }
            }
        }
    }

}
