/*
 * Runs the notification pipeline on background threads that share static state, and each loop ends
 * once runThread is cleared. A producer thread refills the blocking queue listOfCustomers,
 * whenever it is empty, with enrolled customers whose topic column is null. Worker threads take
 * one customer at a time, long-poll Android Enterprise for a notification set, store new-device
 * events through SQLiteUtility and acknowledge the set. A push thread reads the stored events,
 * confirms each device with Devices.List, and POSTs it to the customer's server, deleting the
 * stored row when the server answers TRUE. notificationLock serializes all SQLiteUtility calls
 * between these threads.
 */
using AfwPubSubService.Helpers;
using AfwPubSubService.Models;
using Google.Apis.AndroidEnterprise.v1;
using Google.Apis.AndroidEnterprise.v1.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AfwPubSubService
{
    public static class PullThread
    {
        /// <summary>
        /// Set by Start and cleared by Stop. Each loop checks it only at the top of an iteration,
        /// so a thread finishes its current wait or sleep before it exits.
        /// </summary>
        private static bool runThread = false;
        private static Thread pubsubMainThread = null;
        /// <summary>
        /// Sized from NumberOfWorkers when the class is first initialized, so the value in effect
        /// at that moment fixes the number of worker slots.
        /// </summary>
        private static Thread[] pubsubWorkerThread = new Thread[AppConstants.NumberOfWorkers];
        private static Thread pullNotificationThread = null;
        public static object notificationLock = new Object();

        /// <summary>
        /// An unbounded, thread-safe queue: the producer fills it and each worker removes one
        /// customer per iteration.
        /// </summary>
        public static BlockingCollection<EnrollmentDetails> listOfCustomers = new BlockingCollection<EnrollmentDetails>();
        public const bool isdebug = true;

        public static void Start()
        {
            try
            {
                runThread = true;
                // Adds TLS 1.1 and 1.2 to the process-wide set of allowed protocols for outgoing
                // HTTPS connections, without removing protocols that are already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                pubsubMainThread = new Thread(() => { PubSubMainThread(); });
                pubsubMainThread.Start();

                for (int i = 0; i < AppConstants.NumberOfWorkers; i++)
                {
                    pubsubWorkerThread[i] = new Thread(() => { PubSubWorkerThread(); });
                    pubsubWorkerThread[i].Start();
                    // Starts the workers 50 ms apart; for example, 10 workers take about half a
                    // second before the push thread starts.
                    Thread.Sleep(50);
                }
                pullNotificationThread = new Thread(() => { PullNotificationThread(); });
                pullNotificationThread.Start();                
            }
            catch (Exception ex)
            {
                LogService.Log(ex);
            }
        }

        /// <summary>
        /// Queues one EnrollmentDetails per row, reading columns in the query's order: customer,
        /// enterprise, email, key. A failure partway through leaves the rows already read in the
        /// queue and returns false.
        /// </summary>
        private static bool ReadCustomerList(OdbcDataReader DBreader, object UserObject)
        {
            try
            {
                while (DBreader.Read())
                {
                    EnrollmentDetails customerDetails = new EnrollmentDetails();
                    customerDetails.CustomerId = DbUtility.ReadDbColumn(DBreader, 0);
                    customerDetails.EnterpriseId = DbUtility.ReadDbColumn(DBreader, 1);
                    customerDetails.ESAcountEmail = DbUtility.ReadDbColumn(DBreader, 2);
                    customerDetails.ESAPrivateKey = DbUtility.ReadDbColumn(DBreader, 3);
                    listOfCustomers.TryAdd(customerDetails);
                }
            }
            catch (Exception ex)
            {
                LogService.Log(ex);
                return false;
            }
            return true;
        }

        private static void PubSubMainThread()
        {
            string query = @"select customer_id_afwenrollment, enterprise_id_afwenrollment,serviceacountemailid_afwenrollment,
                                        serviceaccountprivatekey_afwenrollment from afwenrollment 
                                        where pubsub_topic_afwenrollment is null and domain_afwenrollment like ?";

            while (runThread)
            {
                try
                {
                    // This lock only stops producer reloads from overlapping. Workers take items
                    // without it, so the count can drop while a reload runs.
                    lock (listOfCustomers)
                    {
                        // The queue reloads only after it is fully drained, so every matching
                        // customer is polled once per cycle. For example, with 3 customers and 10
                        // workers, all 3 are taken before the next check refills the queue.
                        if (listOfCustomers.Count == 0)
                        {
                            // The LIKE pattern matches any domain value that contains the marker
                            // text.
                            object[] parameters = { "%AFW_ACCOUNT%" };
                            DbUtility.ExecuteQuery<bool>(query, parameters, ReadCustomerList, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log(ex);
                }
                finally
                {
                    // The sleep sits in finally, so a failed query still waits the full interval
                    // before retrying.
                    Thread.Sleep(AppConstants.ThreadSleepInMs);
                }
            }
        }

        private static void PubSubWorkerThread()
        {
            EnterprisesResource enterprisesResource = null;
            while (runThread)
            {
                try
                {
                    EnrollmentDetails customerDetails = null;
                    // Waits up to ThreadSleepInMs for a customer. On timeout it returns false, and
                    // the loop only sleeps and retries.
                    if (listOfCustomers.TryTake(out customerDetails, AppConstants.ThreadSleepInMs))
                    {
                        // A null service from AfwStub throws here and is caught below, so that
                        // customer is skipped until a later reload queues it again.
                        enterprisesResource = AfwStub.AndroidEnterpriseESA(customerDetails).Enterprises;

                        EnterprisesResource.PullNotificationSetRequest pullRequest = enterprisesResource.PullNotificationSet();
                        // WAITFORNOTIFICATIONS makes the pull block until notifications arrive or
                        // the server's wait ends, which occupies this worker for that time.
                        pullRequest.RequestMode = EnterprisesResource.PullNotificationSetRequest.RequestModeEnum.WAITFORNOTIFICATIONS;

                        NotificationSet notificationSet = pullRequest.Execute();

                        if (notificationSet != null && notificationSet.Notification != null && notificationSet.Notification.Count > 0)
                        {
                            foreach (var notification in notificationSet.Notification)
                            {
                                if (notification.NewDeviceEvent != null)
                                {
                                    NewDeviceEvent newDeviceEvent = notification.NewDeviceEvent;
                                    lock (notificationLock)
                                    {
                                        // Stores the customer from the queued item, the enterprise
                                        // from the notification and the current UTC time; the push
                                        // thread picks the record up later.
                                        SQLiteUtility.InsertNewDeviceInfo(new NewDeviceData
                                        {
                                            CustomerId = customerDetails.CustomerId,
                                            DeviceId = newDeviceEvent.DeviceId,
                                            EnterpriseId = notification.EnterpriseId,
                                            Time = DateTime.UtcNow,
                                            UserId = newDeviceEvent.UserId
                                        });
                                    }
                                    LogService.Log("AFW PubSub: NewDeviceEvent received ==> userid = " + newDeviceEvent.UserId + " customer id = " + customerDetails.CustomerId + " device id = " + newDeviceEvent.DeviceId);
                                }
                                else if (notification.InstallFailureEvent != null)
                                {
                                    InstallFailureEvent installFailureEvent = notification.InstallFailureEvent;
                                    LogService.Log("AFW PubSub install failure : " + installFailureEvent.FailureReason + " details = " + installFailureEvent.FailureDetails + " product = " + installFailureEvent.ProductId);
                                }
                                else if (notification.NotificationType != null)
                                {
                                    LogService.Log("AFW PubSub: Received event: " + notification.NotificationType);
                                }
                            }
                        }
                        // A set with an ID is acknowledged even when it held no notifications. If
                        // processing above throws, the acknowledgement is skipped.
                        if(notificationSet != null && notificationSet.NotificationSetId != null)
                        {
                            EnterprisesResource.AcknowledgeNotificationSetRequest acknowledgeRequest = enterprisesResource.AcknowledgeNotificationSet();
                            acknowledgeRequest.NotificationSetId = notificationSet.NotificationSetId;
                            acknowledgeRequest.Execute();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log(ex);
                }
                finally
                {
                    // The pause follows every attempt, including timeouts. An idle worker
                    // therefore cycles about every ThreadSleepInMs plus WorkerThreadSleepInMs,
                    // which is 10000 + 1000 = 11000 ms with the built-in values.
                    Thread.Sleep(AppConstants.WorkerThreadSleepInMs);
                }
            }
        }

        private static void PullNotificationThread()
        {
            List<NewDeviceData> NewDevEvents = null;

            while (runThread)
            {
                try
                {
                    // Only the read is locked; the network work below runs outside the lock, so
                    // workers can keep inserting.
                    lock (notificationLock)
                    {
                        NewDevEvents = SQLiteUtility.ReadNewDeviceEvents();
                    }
                    if (NewDevEvents != null)
                    {
                        foreach (var NewDevEvent in NewDevEvents)
                        {
                            // The per-event try lets one failed customer be logged and skipped
                            // without dropping the rest. Failed events stay stored and are retried
                            // on the next pass.
                            try
                            {
                                LogService.Log("AfwPubSub: Checking new device event for customer ID = " + NewDevEvent.CustomerId + " time = " + NewDevEvent.Time.ToString());
                                string query = "select dns_customer from customer where customer_id_customer = ?";
                                string FunctionUrl = "/api/pubsubnewdevice";
                                // When there is no row or dns_customer is NULL, the blank result
                                // falls back to MainServerUrl, which is used as a bare host name.
                                string CustomerUrl = DbUtility.ExecuteQueryForString(query, new string[] { NewDevEvent.CustomerId });
                                if (string.IsNullOrWhiteSpace(CustomerUrl))
                                {
                                    CustomerUrl = AppConstants.MainServerUrl;
                                }
                                WebRequest request = WebRequest.Create("https://" + CustomerUrl + FunctionUrl);

                                NewDeviceList newDev = new NewDeviceList();

                                request.Method = "POST";
                                request.ContentType = "application/json";
                                // Confirms the device through the API before pushing. A null
                                // service from AfwStub throws here and is logged by the general
                                // catch below.
                                var devicesGetListRes = AfwStub.AndroidEnterpriseESA(NewDevEvent.CustomerId).Devices.List(NewDevEvent.EnterpriseId, NewDevEvent.UserId).Execute();
                                if (devicesGetListRes.Device != null && devicesGetListRes.Device.Count > 0)
                                {
                                    newDev.customerid = NewDevEvent.CustomerId;
                                    newDev.deviceids = new List<string>();
                                    newDev.deviceids.Add(NewDevEvent.DeviceId);
                                    newDev.userids = new List<string>();
                                    newDev.userids.Add(NewDevEvent.UserId);
                                    newDev.enterpriseid = NewDevEvent.EnterpriseId;
                                    newDev.command = "NEWDEVICE";
                                    // Json.NET writes the lower-case property names. ContentLength
                                    // has to be set before the request stream is opened.
                                    byte[] byteArray = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(newDev));
                                    request.ContentLength = byteArray.Length;
                                    request.Headers.Add("APIKey", AppConstants.APIAuthenticationToken);
                                    using (Stream dataStream = request.GetRequestStream())
                                    {
                                        dataStream.Write(byteArray, 0, byteArray.Length);
                                        using (WebResponse response = request.GetResponse())
                                        {
                                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                                            {
                                                string lResponse = reader.ReadToEnd();
                                                LogService.Log("AfwPubSub: Push to API returned " + lResponse);
                                                LogService.Log("AfwPubSub: HTTP response = " + (response as HttpWebResponse).StatusCode.ToString() + " serverurl = " + CustomerUrl + " CustomerID = " + NewDevEvent.CustomerId);
                                                // The comparison ignores case, so true and True both
                                                // count. Any other answer leaves the stored row for
                                                // another attempt.
                                                if (lResponse.ToUpper().Equals("TRUE"))
                                                {
                                                    lock (notificationLock)
                                                    {
                                                        // Stored rows are removed by user ID, not by device
                                                        // ID.
                                                        SQLiteUtility.DeleteNewDevRow(NewDevEvent.UserId);
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The stored event is kept, so it is checked again on the next
                                    // pass.
                                    LogService.Log("AfwPubSub: New Device Event received, but Devices.List returned 0. CustomerId = " + NewDevEvent.CustomerId + "UserId = " + NewDevEvent.UserId);                                    
                                }
                            }
                            catch (WebException webEx)
                            {
                                // An HTTP error response carries the server's body, and when
                                // present that body is logged instead of the exception message.
                                var response = webEx.Response != null ? new StreamReader(webEx.Response.GetResponseStream()).ReadToEnd() : webEx.Message;
                                LogService.Log("Customer ID = " + NewDevEvent.CustomerId + " ERROR: " + response);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                LogService.Log("Customer ID = " + NewDevEvent.CustomerId + " ERROR: " + ex);
                                continue;
                            }
                        }
                    }               
                }
                catch (Exception ex)
                {
                    LogService.Log(ex);
                }
                finally
                {
                    // Each pass waits ThreadSleepInMs after processing, so stored events are
                    // retried at that interval.
                    Thread.Sleep(AppConstants.ThreadSleepInMs);
                }
            }
        }

        /// <summary>
        /// Only clears the flag. It neither interrupts nor joins the threads, so each one stops
        /// after its current blocking pull, wait or sleep.
        /// </summary>
        public static void Stop()
        {
            try
            {
                runThread = false;
            }
            catch (Exception ex)
            {
                LogService.Log(ex);
            }
        }
    }
}
