/*
 * An end-to-end test that copies the built program into a temporary folder and runs it as a
 * separate dotnet process against the test server and the main database. Between runs it edits
 * that copy's settings file. RunUntil polls a condition over the server's records, the SQLite row
 * count and the log, then stops the process with SIGTERM and requires exit code 0, which exercises
 * the signal handling in Program.Main.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AfwPubSubService.Tests
{
    /// <summary>The built program, started as a process under the stand-ins and stopped with SIGTERM.</summary>
    public class ServiceProcessTests
    {
        [Fact]
        public void NewDeviceIsForwardedAndItsRowDeletedOnceTheServerAccepts()
        {
            string dir = Directory.CreateTempSubdirectory("afwpubsub").FullName;
            // The .json files carry the runtime and dependency manifests; only
            // AfwPubSubService.dll.config is taken among config files.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.*").Where(f => f.EndsWith(".dll") || f.EndsWith(".json") || f.EndsWith("AfwPubSubService.dll.config")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            // The runtimes folder, which holds the per-platform native libraries, is linked rather
            // than copied.
            Directory.CreateSymbolicLink(Path.Combine(dir, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
            // Short sleeps keep each run well within RunUntil's 30-second limit, and the
            // deliberately wrong key makes the server refuse the first run's posts.
            Configure(dir, "ThreadSleepInMs=300", "WorkerThreadSleepInMs=100", "NumberOfWorkers=2", "APIAuthenticationToken=not-the-server-key");
            using (Customer customer = new Customer())
            {
                string user = Guid.NewGuid().ToString("N"), product = "app:" + Guid.NewGuid().ToString("N"), laterProduct = "app:" + Guid.NewGuid().ToString("N");
                customer.Notify("newDevice", "newDeviceEvent", new { userId = user, deviceId = "device-1" });
                customer.Notify("installFailure", "installFailureEvent", new { failureReason = "timeout", failureDetails = "no space", productId = product });

                // the server refuses the key: the row stays for the next round
                RunUntil(dir, () => customer.Received().Length > 0 && StoredRows(dir, user) == 1 && Log(dir).Contains("install failure : timeout details = no space product = " + product));
                Assert.Equal("not-the-server-key", customer.Received().First());

                // the default key, written back by the settings, is the server's; acknowledged notifications don't come again
                int logLength = Log(dir).Length;
                Configure(dir, "APIAuthenticationToken");
                customer.Notify("installFailure", "installFailureEvent", new { failureReason = "timeout", failureDetails = "no space", productId = laterProduct });
                // A row count of 0 shows the row was deleted once the server accepted the default
                // key.
                RunUntil(dir, () => StoredRows(dir, user) == 0 && Log(dir).Contains(laterProduct));
                Assert.Contains("<api-authentication-token>", customer.Received());
                Assert.DoesNotContain(product, Log(dir).Substring(logLength));
            }
        }

        /// <summary>Sets each "key=value" in the program's settings file; a key alone is removed.</summary>
        static void Configure(string dir, params string[] settings)
        {
            // The mapped file is the copied program's config, not the test host's own config.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(dir, "AfwPubSubService.dll.config") }, ConfigurationUserLevel.None);
            // A value must not itself contain '=', because only the text between the first and
            // second '=' is kept.
            foreach (string[] setting in settings.Select(s => s.Split('=')))
            {
                config.AppSettings.Settings.Remove(setting[0]);
                if (setting.Length > 1) config.AppSettings.Settings.Add(setting[0], setting[1]);
            }
            config.Save();
        }

        static string Log(string dir)
        {
            // Path.Combine returns the second path unchanged when it is rooted, as this one is on
            // Windows; elsewhere the backslashed text becomes a single file name inside dir.
            return File.ReadAllText(Path.Combine(dir, @"C:\Windows\Temp\AfwPubSubLog.txt"));
        }

        static long StoredRows(string dir, string user)
        {
            // With FailIfMissing, Open throws a SQLiteException until the service has created the
            // store, and Ignoring counts that as not done yet.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(dir, "\\AfwPubSubBriroTix.db") + ";FailIfMissing=True"))
            {
                connection.Open();
                return (long)new SQLiteCommand("select count(*) from afwnewdevpubsub where user_id_pubsub = '" + user + "'", connection).ExecuteScalar();
            }
        }

        static void RunUntil(string dir, Func<bool> done)
        {
            // The working directory is the copy, so the program reads that folder's settings and
            // files.
            using (Process service = Process.Start(new ProcessStartInfo("dotnet", "AfwPubSubService.dll") { WorkingDirectory = dir }))
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    // The condition is polled every 200 ms, and the test fails once 30 seconds
                    // have passed.
                    while (!Ignoring(done))
                    {
                        Assert.True(clock.Elapsed.TotalSeconds < 30, "the service did not get there in time");
                        Thread.Sleep(200);
                    }
                    // kill -TERM sends SIGTERM, which the program's handler turns into an orderly
                    // stop.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(10000), "the service did not stop");
                    Assert.Equal(0, service.ExitCode);
                }
                finally
                {
                    // If an assertion threw first, the process is killed so it cannot outlive the
                    // test.
                    if (!service.HasExited) service.Kill();
                }
            }
        }

        static bool Ignoring(Func<bool> done)
        {
            // SQLite and IO errors, such as a store or log that does not exist yet or is in use,
            // count as not done yet; any other exception propagates.
            try { return done(); } catch (Exception ex) when (ex is SQLiteException || ex is IOException) { return false; }
        }
    }
}
