/*
 * A test fixture that enrolls a fresh customer in the main database and removes it again on
 * Dispose. It also drives the test server at STANDIN_URL: Notify queues a notification for it to
 * serve, and Received reads back what that server recorded from the MDM side. The static
 * constructor runs the same startup steps as Program.Main, once, before any customer is created.
 */
using AfwPubSubService.Helpers;
using AfwPubSubService.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AfwPubSubService.Tests
{
    /// <summary>A customer enrolled in the main database, and the stand-in's control (stubs/run sets STANDIN_URL).</summary>
    class Customer : IDisposable
    {
        /// <summary>
        /// If STANDIN_URL is unset, new Uri(null) throws here and the whole Customer type fails to
        /// initialise.
        /// </summary>
        static readonly HttpClient control = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STANDIN_URL")) };

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance gets ids and an
        /// email unique to the run.
        /// </summary>
        public readonly string Id = "cust-" + Guid.NewGuid().ToString("N");
        public readonly string EnterpriseId = "ent-" + Guid.NewGuid().ToString("N");
        public readonly string Email = Guid.NewGuid().ToString("N") + "@afw.iam.gserviceaccount.com";

        static Customer()
        {
            AppConstants.InitAppConstants();
            Settings.LoadConfig();
            SQLiteUtility.InitialiseDB();
        }

        public Customer()
        {
            // The insert is positional and relies on the table's column order; each customer gets
            // a new 2048-bit RSA private key in PKCS#8 PEM form.
            DbUtility.ExecuteQueryForUpdate("insert into afwenrollment values (?, ?, ?, ?, null, 'enterprise_AFW_ACCOUNT')",
                new[] { Id, EnterpriseId, Email, RSA.Create(2048).ExportPkcs8PrivateKeyPem() });
            DbUtility.ExecuteQueryForUpdate("insert into customer values (?, ?)", new[] { Id, Id + ".example" });
        }

        public void Dispose()
        {
            DbUtility.ExecuteQueryForUpdate("delete from afwenrollment where customer_id_afwenrollment = ?", new[] { Id });
            DbUtility.ExecuteQueryForUpdate("delete from customer where customer_id_customer = ?", new[] { Id });
        }

        public void Notify(string type, string eventName, object notificationEvent)
        {
            // For example, Notify("newDevice", "newDeviceEvent", new { userId = "u" }) builds
            // {"enterpriseId": EnterpriseId, "notificationType": "newDevice", "newDeviceEvent":
            // {"userId": "u"}}, and the body wraps it with this customer's Email as
            // serviceAccount.
            var notification = new JObject { ["enterpriseId"] = EnterpriseId, ["notificationType"] = type, [eventName] = JObject.FromObject(notificationEvent) };
            var body = new JObject { ["serviceAccount"] = Email, ["notification"] = notification };
            // The call blocks on Result, and EnsureSuccessStatusCode throws if the server answers
            // with a non-success status.
            control.PostAsync("notifications", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>The API keys of what the MDM servers received for this customer.</summary>
        public string[] Received()
        {
            // Only posts whose body.customerid equals this Id are kept, so other customers'
            // traffic is ignored; the keys come back in the server's order.
            return JArray.Parse(control.GetStringAsync("received").Result)
                .Where(post => (string)post["body"]["customerid"] == Id)
                .Select(post => (string)post["apiKey"]).ToArray();
        }
    }
}
