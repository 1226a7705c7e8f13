// Stand-in replacement for the Google Play EMM API client package (Google.Apis.AndroidEnterprise.v1),
// which no registry here serves. Only the members this service calls, written on Google.Apis.
using System.Collections.Generic;
using Google.Apis.AndroidEnterprise.v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.AndroidEnterprise.v1
{
    public class AndroidEnterpriseService : BaseClientService
    {
        /// <summary>
        /// Only the Enterprises and Devices resources exist in this stub; the real service also has
        /// others, such as Users and Products.
        /// </summary>
        public AndroidEnterpriseService(Initializer initializer) : base(initializer)
        {
            Enterprises = new EnterprisesResource(this);
            Devices = new DevicesResource(this);
        }

        public class Scope
        {
            public const string Androidenterprise = "https://www.googleapis.com/auth/androidenterprise";
        }

        public virtual EnterprisesResource Enterprises { get; }
        public virtual DevicesResource Devices { get; }

        public override string Name => "androidenterprise";
        public override string BaseUri => BaseUriOverride ?? "https://androidenterprise.googleapis.com/androidenterprise/v1/";
        public override string BasePath => "androidenterprise/v1/";
        public override string BatchUri => "https://androidenterprise.googleapis.com/batch/androidenterprise/v1";
        public override string BatchPath => "batch/androidenterprise/v1";
        public override IList<string> Features => new string[0];
    }

    /// <summary>A request of this API, with its query and path parameters.</summary>
    public abstract class AndroidEnterpriseBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected AndroidEnterpriseBaseServiceRequest(IClientService service) : base(service)
        {
            // Only the base InitParameters runs here, so none of the common query parameters (alt,
            // fields, key, prettyPrint, quotaUser and the rest) are registered, unlike the real
            // base request, which adds them all; each request below registers just its own
            // parameters in its constructor.
            InitParameters();
        }

        protected void AddParameter(string name, string type)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
        }
    }

    public class EnterprisesResource
    {
        private readonly IClientService service;

        public EnterprisesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual PullNotificationSetRequest PullNotificationSet()
        {
            return new PullNotificationSetRequest(service);
        }

        public virtual AcknowledgeNotificationSetRequest AcknowledgeNotificationSet()
        {
            return new AcknowledgeNotificationSetRequest(service);
        }

        public class PullNotificationSetRequest : AndroidEnterpriseBaseServiceRequest<NotificationSet>
        {
            public PullNotificationSetRequest(IClientService service) : base(service)
            {
                AddParameter("requestMode", "query");
            }

            [RequestParameter("requestMode", RequestParameterType.Query)]
            public virtual RequestModeEnum? RequestMode { get; set; }

            public enum RequestModeEnum
            {
                [StringValue("waitForNotifications")]
                WAITFORNOTIFICATIONS = 0,
                [StringValue("returnImmediately")]
                RETURNIMMEDIATELY = 1,
            }

            public override string MethodName => "pullNotificationSet";
            public override string HttpMethod => "POST";
            public override string RestPath => "enterprises/pullNotificationSet";
        }

        public class AcknowledgeNotificationSetRequest : AndroidEnterpriseBaseServiceRequest<string>
        {
            public AcknowledgeNotificationSetRequest(IClientService service) : base(service)
            {
                AddParameter("notificationSetId", "query");
            }

            [RequestParameter("notificationSetId", RequestParameterType.Query)]
            public virtual string NotificationSetId { get; set; }

            public override string MethodName => "acknowledgeNotificationSet";
            public override string HttpMethod => "POST";
            public override string RestPath => "enterprises/acknowledgeNotificationSet";
        }
    }

    public class DevicesResource
    {
        private readonly IClientService service;

        public DevicesResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string enterpriseId, string userId)
        {
            return new ListRequest(service, enterpriseId, userId);
        }

        public class ListRequest : AndroidEnterpriseBaseServiceRequest<DevicesListResponse>
        {
            public ListRequest(IClientService service, string enterpriseId, string userId) : base(service)
            {
                AddParameter("enterpriseId", "path");
                AddParameter("userId", "path");
                EnterpriseId = enterpriseId;
                UserId = userId;
            }

            [RequestParameter("enterpriseId", RequestParameterType.Path)]
            public virtual string EnterpriseId { get; private set; }

            [RequestParameter("userId", RequestParameterType.Path)]
            public virtual string UserId { get; private set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "enterprises/{enterpriseId}/users/{userId}/devices";
        }
    }
}
