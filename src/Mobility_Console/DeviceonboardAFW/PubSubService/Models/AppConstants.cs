/*
 * Holds process-wide settings as static properties, plus the models passed between the enrollment
 * queries, the notification workers and the device push. InitAppConstants fills the settings with
 * built-in values; until it runs, strings are null and numbers are zero. ConfigProperties names
 * the same eight settings as text.
 */
using System;
using System.Collections.Generic;

namespace AfwPubSubService.Models
{
    public class AppConstants
    {
        public static string MainDBConnectionString { get; set; }

        public static string OutputFilePath { get; set; }

        public static string Region { get; set; }

        public static string APIAuthenticationToken { get; set; }

        /// <summary>
        /// Intervals are in milliseconds. PullThread also uses ThreadSleepInMs as the timeout when
        /// a worker waits for a queued customer.
        /// </summary>
        public static int ThreadSleepInMs { get; set; }
        
        /// <summary>
        /// PullThread sizes its worker array from this value once, at its static initialization, so
        /// the value must be set before PullThread is first used.
        /// </summary>
        public static int NumberOfWorkers { get; set; }

        public static int WorkerThreadSleepInMs { get; set; }
        public static string MainServerUrl { get; set; }

        public static void InitAppConstants()
        {
            MainDBConnectionString = "Driver={ODBC Driver 17 for SQL Server};Server=LOCALHOST\\SQLEXPRESS;Database=suremdmdb;Uid=<db-user>;Pwd=<db-password>;";
            OutputFilePath = "C:\\Windows\\Temp\\";
            Region = "US";
            APIAuthenticationToken = "<api-authentication-token>";
            ThreadSleepInMs = 10000;
            MainServerUrl = "mdm-server.example";
            NumberOfWorkers = 10;
            WorkerThreadSleepInMs = 1000;
        }

        /// <summary>
        /// Lists the same eight names, in the same order, as the properties assigned in
        /// InitAppConstants.
        /// </summary>
        public static string[] ConfigProperties = new string[] { "MainDBConnectionString", "OutputFilePath", "Region", "APIAuthenticationToken", "ThreadSleepInMs", "MainServerUrl", "NumberOfWorkers", "WorkerThreadSleepInMs" };
    }

    /// <summary>
    /// CustomerId is filled by PullThread's customer query but not by AfwStub's single-customer
    /// lookup.
    /// </summary>
    public class EnrollmentDetails
    {
        public string CustomerId { get; set; }
        public string EnterpriseId { get; set; }
        public string ESAcountEmail { get; set; }
        public string ESAPrivateKey { get; set; }
    }

    public class NewDeviceData
    {
        public string UserId { get; set; }
        public string DeviceId { get; set; }
        public string CustomerId { get; set; }
        public string EnterpriseId { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// The lower-case property names become the JSON field names when PullThread serializes this
    /// object with Json.NET for the new-device POST.
    /// </summary>
    public class NewDeviceList
    {
        public List<string> userids { get; set; }
        public List<string> deviceids { get; set; }
        public string customerid { get; set; }
        public string enterpriseid { get; set; }
        public string command { get; set; }
    }

}
