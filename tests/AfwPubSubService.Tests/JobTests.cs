/*
 * xUnit tests of the service's helpers against the real settings file, the main database, the
 * local SQLite store and the log file. Customer.cs turns off parallel runs for the assembly,
 * because the tests share that state: AppConstants and Settings are static, and the store and log
 * are single files. Each test re-runs the startup calls it needs instead of relying on a fixed
 * order.
 */
using AfwPubSubService.Helpers;
using AfwPubSubService.Models;
using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace AfwPubSubService.Tests
{
    public class JobTests
    {
        [Fact]
        public void SettingsOverrideDefaultsAndMissingKeysAreWritten()
        {
            // Each key is removed before it is added, so it holds only the value set here.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("Region");
            config.AppSettings.Settings.Remove("ThreadSleepInMs");
            config.AppSettings.Settings.Remove("NumberOfWorkers");
            config.AppSettings.Settings.Add("Region", "EU");
            config.AppSettings.Settings.Add("ThreadSleepInMs", "soon");
            config.Save();

            AppConstants.InitAppConstants();
            // LoadConfig is expected to keep "EU", fall back to 10000 for the unparsable "soon"
            // and write the missing NumberOfWorkers back with its default.
            Settings.LoadConfig();

            Assert.Equal("EU", AppConstants.Region);
            Assert.Equal(10000, AppConstants.ThreadSleepInMs);
            // The file is reopened because the earlier Configuration object still reflects the
            // file as it was before LoadConfig saved it.
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Assert.Equal("10", config.AppSettings.Settings["NumberOfWorkers"].Value);
        }

        [Fact]
        public void MainDatabaseQueriesReadRowsOrTheDefault()
        {
            using (Customer customer = new Customer())
            {
                Assert.True(DbUtility.CheckConnection());
                // An unreachable server (port 1) must yield false rather than an exception.
                Assert.False(DbUtility.CheckConnection("Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=1;Database=none;"));
                string[] row = DbUtility.ExecuteQueryForStringRow("select enterprise_id_afwenrollment, pubsub_topic_afwenrollment from afwenrollment where customer_id_afwenrollment = ?", new[] { customer.Id });
                // A database NULL comes back as a null entry in the row.
                Assert.Equal(new[] { customer.EnterpriseId, null }, row);
                // No matching row gives the default that was passed, here "none".
                Assert.Equal("none", DbUtility.ExecuteQueryForString("select dns_customer from customer where customer_id_customer = ?", new[] { "no-such-customer" }, "none"));
                // Replace only works if the main connection string contains "Database=suremdmdb";
                // otherwise the string is left unchanged and the assertion fails.
                Assert.Equal(new[] { "postgres" }, DbUtility.ExecuteQueryForUpdateWithResult(AppConstants.MainDBConnectionString.Replace("Database=suremdmdb", "Database=postgres"), "select current_database()"));
            }
        }

        [Fact]
        public void PlayEmmClientIsBuiltOnlyForAnEnrolledCustomer()
        {
            using (Customer customer = new Customer())
            {
                // The queued newDevice event is what makes the test server list exactly one device
                // for user-1 below.
                customer.Notify("newDevice", "newDeviceEvent", new { userId = "user-1", deviceId = "device-1" });

                var devices = AfwStub.AndroidEnterpriseESA(customer.Id).Devices.List(customer.EnterpriseId, "user-1").Execute();

                Assert.Single(devices.Device);
                // A customer with no enrollment row gets null, not a client.
                Assert.Null(AfwStub.AndroidEnterpriseESA("no-such-customer"));
            }
        }

        [Fact]
        public void LocalStoreKeepsOneRecentRowPerUser()
        {
            // Three users cover the cases: user is inserted twice; staleUser is moved three days
            // back; lateUser is moved to one second before the start of today (23:59:59
            // yesterday).
            string user = Guid.NewGuid().ToString("N"), staleUser = Guid.NewGuid().ToString("N"), lateUser = Guid.NewGuid().ToString("N");
            SQLiteUtility.InitialiseDB();
            SQLiteUtility.InsertNewDeviceInfo(new NewDeviceData { UserId = user, DeviceId = "old-device", CustomerId = "c", EnterpriseId = "e" });
            SQLiteUtility.InsertNewDeviceInfo(new NewDeviceData { UserId = user, DeviceId = "new-device", CustomerId = "c", EnterpriseId = "e" });
            SQLiteUtility.InsertNewDeviceInfo(new NewDeviceData { UserId = staleUser, DeviceId = "d", CustomerId = "c", EnterpriseId = "e" });
            SQLiteUtility.InsertNewDeviceInfo(new NewDeviceData { UserId = lateUser, DeviceId = "d", CustomerId = "c", EnterpriseId = "e" });
            // The store file is opened directly here to back-date rows; the timestamp column is
            // named time_pubusb.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + AppDomain.CurrentDomain.BaseDirectory + "\\AfwPubSubBriroTix.db"))
            {
                connection.Open();
                new SQLiteCommand("update afwnewdevpubsub set time_pubusb = datetime('now', '-3 days') where user_id_pubsub = '" + staleUser + "'", connection).ExecuteNonQuery();
                new SQLiteCommand("update afwnewdevpubsub set time_pubusb = datetime('now', 'start of day', '-1 second') where user_id_pubsub = '" + lateUser + "'", connection).ExecuteNonQuery();

                var events = SQLiteUtility.ReadNewDeviceEvents();
                // Of user's two inserts, only the later one, "new-device", remains.
                Assert.Equal("new-device", Assert.Single(events, e => e.UserId == user).DeviceId);
                Assert.DoesNotContain(events, e => e.UserId == staleUser);
                Assert.Contains(events, e => e.UserId == lateUser);
                // ExecuteScalar returns count(*) as a long, hence 0L; zero means reading the
                // events also deleted the stale row, and did not just skip it.
                Assert.Equal(0L, new SQLiteCommand("select count(*) from afwnewdevpubsub where user_id_pubsub = '" + staleUser + "'", connection).ExecuteScalar());
            }

            SQLiteUtility.DeleteNewDevRow(user);
            Assert.DoesNotContain(SQLiteUtility.ReadNewDeviceEvents(), e => e.UserId == user);
        }

        [Fact]
        public void LogAppendsEachForm()
        {
            string marker = Guid.NewGuid().ToString("N");

            // The three overloads are message only, exception only, and message plus exception;
            // the GUID marker picks out this run's lines from a log that other runs also append
            // to.
            LogService.Log("message " + marker);
            LogService.Log(new InvalidOperationException("exception " + marker));
            LogService.Log("context " + marker, new InvalidOperationException("inner " + marker));

            string log = File.ReadAllText(@"C:\Windows\Temp\AfwPubSubLog.txt");
            Assert.All(new[] { "message ", "exception ", "context ", "inner " }, text => Assert.Contains(text + marker, log));
        }
    }
}
