/*
 * Manages push-notification registration for a user's device through v3 user endpoints:
 * registering, reading and setting the enabled status, configuring address book mapping, and
 * reading and setting the enabled notification types. Posts whose inputs travel in the query send
 * the serialized empty string as body. A 400 maps to false, to -1 cast to the status enum or to
 * the types enum's default; a response with any other status has its body deserialized, so it must
 * be a JSON boolean or enum value or JsonConvert throws.
 */
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class NotificationService : BaseService, INotificationService
    {
        public NotificationService(IHttpClient client) : base(client)
        {
        }

        public bool RegisterUpdate(AppInstallation deviceInfo, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(deviceInfo));
            // The user id in the path comes from deviceInfo itself, not from a separate argument.
            HttpResponse response = PerformPost($"{apiUrl}v3/user/{deviceInfo.UserId}/notification/push/register", payload, "application/json", token, null, "Bearer").Result;

            // Only a 400 returns false; any other status, errors included, has its body read as a
            // JSON boolean.
            if (response.ResponseCode == HttpStatusCode.BadRequest)
                return false;
            return JsonConvert.DeserializeObject<bool>(response.Message);
        }

        public PushNotificationStatus GetRegistrationStatus(int userId, string deviceIdentifier, MobileAppNames appName, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/user/{userId}/notification/push/{deviceIdentifier}/status?appName={(byte)appName}", token, "Bearer").Result;

            // Both a missing response and a 400 return -1 cast to the enum, a value callers need
            // to check for.
            if (response == null)
                return (PushNotificationStatus)(-1);

            if (response.ResponseCode == HttpStatusCode.BadRequest)
                return (PushNotificationStatus)(-1);

            return JsonConvert.DeserializeObject<PushNotificationStatus>(response.Message);
        }

        public bool SetEnabledStatus(int userId, string deviceIdentifier, MobileAppNames appName, bool enabled, string token, string apiUrl)
        {
            // The body is the JSON empty string, two quote characters; enabled renders in the
            // query as True or False.
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            HttpResponse response = PerformPost($"{apiUrl}v3/user/{userId}/notification/push/{deviceIdentifier}/setstatus?appName={(byte)appName}&enabled={enabled}", payload, "application/json", token, null, "Bearer").Result;

            if (response.ResponseCode == HttpStatusCode.BadRequest)
                return false;

            return JsonConvert.DeserializeObject<bool>(response.Message);
        }

        public bool ConfigureAddressBookMapping(int userId, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            HttpResponse response = PerformPost($"{apiUrl}v3/user/{userId}/notification/push/config", payload, "application/json", token, null, "Bearer").Result;

            // Unlike GetRegistrationStatus, this and the other posts read response without a null
            // check.
            if (response.ResponseCode == HttpStatusCode.BadRequest)
                return false;

            return JsonConvert.DeserializeObject<bool>(response.Message);
        }


        public PushNotificationTypes GetEnabledPushNotificationTypes(int userId, string deviceIdentifier, MobileAppNames appName, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/user/{userId}/notification/push/{deviceIdentifier}/types?appName={(byte)appName}", token, "Bearer").Result;

            // default(PushNotificationTypes) is the enum's zero value, returned for no response or
            // a 400.
            if (response == null || response.ResponseCode == HttpStatusCode.BadRequest)
                return default(PushNotificationTypes);

            return JsonConvert.DeserializeObject<PushNotificationTypes>(response.Message);
        }

        public bool SetEnabledPushNotificationTypes(int userId, string deviceIdentifier, MobileAppNames appName, PushNotificationTypes notificationTypes, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            // The chosen types are sent as their byte value in the notificationTypes parameter.
            var response = PerformPost($"{apiUrl}v3/user/{userId}/notification/push/{deviceIdentifier}/enabletypes?appName={(byte)appName}&notificationTypes={(byte)notificationTypes}", payload, "application/json", token, null, "Bearer").Result;

            if (response.ResponseCode == HttpStatusCode.BadRequest)
                return false;

            return JsonConvert.DeserializeObject<bool>(response.Message);
        }
    }
}
