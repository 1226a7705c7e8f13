// Stand-in replacement for the Google Play EMM API client package (Google.Apis.AndroidEnterprise.v1),
// which no registry here serves: the data types this service reads, with the API's JSON field names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.AndroidEnterprise.v1.Data
{
    public class NotificationSet
    {
        [JsonProperty("notificationSetId")]
        public virtual string NotificationSetId { get; set; }

        [JsonProperty("notification")]
        public virtual IList<Notification> Notification { get; set; }
    }

    public class Notification
    {
        [JsonProperty("enterpriseId")]
        public virtual string EnterpriseId { get; set; }

        [JsonProperty("notificationType")]
        public virtual string NotificationType { get; set; }

        [JsonProperty("newDeviceEvent")]
        public virtual NewDeviceEvent NewDeviceEvent { get; set; }

        [JsonProperty("installFailureEvent")]
        public virtual InstallFailureEvent InstallFailureEvent { get; set; }
    }

    public class NewDeviceEvent
    {
        [JsonProperty("userId")]
        public virtual string UserId { get; set; }

        [JsonProperty("deviceId")]
        public virtual string DeviceId { get; set; }
    }

    public class InstallFailureEvent
    {
        [JsonProperty("failureReason")]
        public virtual string FailureReason { get; set; }

        [JsonProperty("failureDetails")]
        public virtual string FailureDetails { get; set; }

        [JsonProperty("productId")]
        public virtual string ProductId { get; set; }
    }

    public class DevicesListResponse
    {
        [JsonProperty("device")]
        public virtual IList<Device> Device { get; set; }
    }

    /// <summary>
    /// Device has no properties in this stub, so a listed device keeps none of its JSON; the real
    /// Device has fields such as AndroidId and ManagementType.
    /// </summary>
    public class Device
    {
    }
}
