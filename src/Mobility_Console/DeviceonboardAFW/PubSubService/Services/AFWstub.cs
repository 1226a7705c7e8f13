/*
 * Builds an authenticated Android Enterprise API client for one customer from the service account
 * email and private key stored in the enrollment table. One overload looks up the account by
 * customer ID through GetEnrollmentDetails and ReadEnrollmentDetails, and the other takes details
 * that are already loaded. Both return null, with a log entry, when the details are missing or
 * incomplete or when client setup throws. Callers must therefore handle a null service.
 */
using System;
using System.Data.Odbc;

using Google.Apis.AndroidEnterprise.v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using AfwPubSubService.Helpers;
using AfwPubSubService.Models;
using System.Collections.Concurrent;

namespace AfwPubSubService
{
    public class AfwStub
    {
        #region AndroidEnterpriseESA
        /// <summary>
        /// Every failure, including the database lookup, ends as a logged null return, not an
        /// exception; a blank customer ID skips the lookup.
        /// </summary>
        public static AndroidEnterpriseService AndroidEnterpriseESA(string customerId)
        {
            AndroidEnterpriseService afwWorker = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    EnrollmentDetails customerDetails = GetEnrollmentDetails(customerId);
                    if (customerDetails != null && !string.IsNullOrWhiteSpace(customerDetails.ESAPrivateKey) && !string.IsNullOrWhiteSpace(customerDetails.ESAcountEmail))
                    {
                        afwWorker = AuthAFWAccountESA(customerDetails.ESAcountEmail, customerDetails.ESAPrivateKey);
                    }
                }
                if (afwWorker == null)
                {
                    LogService.Log("AFW PubSub: Returning ESA as null for pullworker. Customer ID = " + customerId);
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Exception in AndroidEnterpriseESA " + ex.Message);
            }
            return afwWorker;
        }

        public static AndroidEnterpriseService AndroidEnterpriseESA(EnrollmentDetails customerDetails)
        {
            AndroidEnterpriseService afwWorker = null;
            try
            {
                if (customerDetails != null && !string.IsNullOrWhiteSpace(customerDetails.ESAPrivateKey) && !string.IsNullOrWhiteSpace(customerDetails.ESAcountEmail))
                {
                    afwWorker = AuthAFWAccountESA(customerDetails.ESAcountEmail, customerDetails.ESAPrivateKey);
                }
                if (afwWorker == null)
                {
                    LogService.Log("AFW PubSub: Returning ESA as null for pubsubworker. Customer ID = " + customerDetails.CustomerId);
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Exception in AndroidEnterpriseESA " + ex.Message);
            }
            return afwWorker;
        }

        private static EnrollmentDetails GetEnrollmentDetails(string customerID)
        {
            EnrollmentDetails enrollmentDetail = null;
            try
            {
                // The customer is matched through a positional ? marker bound to customerID. The
                // columns must stay in the order ReadEnrollmentDetails reads them: enterprise,
                // email, then key.
                var query = "SELECT enterprise_id_afwenrollment,serviceacountemailid_afwenrollment,serviceaccountprivatekey_afwenrollment FROM afwenrollment WHERE customer_id_afwenrollment = ?";
                object[] parameters = { customerID };
                enrollmentDetail = DbUtility.ExecuteQuery(query, parameters, ReadEnrollmentDetails, null);
            }
            catch (Exception ex)
            {
                // Errors that DbUtility rethrows are logged here and become a null result.
                LogService.Log("Exception in GetEnrollmentDetails " + ex.Message);
            }
            return enrollmentDetail;
        }

        /// <summary>
        /// Only the first matching row is used. No row gives null, so the caller skips
        /// authentication. CustomerId is not set on the result.
        /// </summary>
        private static EnrollmentDetails ReadEnrollmentDetails(OdbcDataReader DBreader, object UserObject)
        {
            EnrollmentDetails enrollmentDetail = new EnrollmentDetails();
            if (DBreader.Read())
            {
                enrollmentDetail.EnterpriseId = DbUtility.ReadDbColumn(DBreader, 0);
                enrollmentDetail.ESAcountEmail = DbUtility.ReadDbColumn(DBreader, 1);
                enrollmentDetail.ESAPrivateKey = DbUtility.ReadDbColumn(DBreader, 2);
                return enrollmentDetail;
            }
            return null;
        }

        /// <summary>
        /// The private key text is parsed by FromPrivateKey, and the credential is limited to the
        /// androidenterprise scope. The credential becomes the HTTP client initializer, so calls
        /// through the returned service are authorized with its tokens. A key that cannot be parsed
        /// throws and ends as a logged null.
        /// </summary>
        public static AndroidEnterpriseService AuthAFWAccountESA(string serviceAccountEmail, string privateKey)
        {
            try
            {
                ServiceAccountCredential credential = new ServiceAccountCredential(
                   new ServiceAccountCredential.Initializer(serviceAccountEmail)
                   {
                       Scopes = new[] { AndroidEnterpriseService.Scope.Androidenterprise }
                   }.FromPrivateKey(privateKey));

                BaseClientService.Initializer initializer = new BaseClientService.Initializer();
                initializer.HttpClientInitializer = credential;
                // The client library adds ApplicationName to the user agent of the API requests.
                initializer.ApplicationName = "EMM";

                AndroidEnterpriseService service = new AndroidEnterpriseService(initializer);
                return service;
            }
            catch (Exception ex)
            {
                LogService.Log("Exception in AuthAFWAccountESA " + ex.Message);
            }
            return null;
        }
        #endregion
    }
}
