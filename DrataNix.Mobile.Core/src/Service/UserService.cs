/*
 * Calls the user endpoints over IHttpClient through BaseService. Authenticate posts a password
 * grant and returns the parsed token response, and UserGet fetches the v3 user for every role id.
 * Both block on the HTTP task with .Result and turn non-OK responses into exceptions built from
 * the response body.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class UserService : BaseService, IUserService
    {
        public UserService(IHttpClient client) : base(client)
        {
        }

        public AuthenticateResponse Authenticate(string deviceName, string username, string password, string otp, string trustedDeviceToken, string appVersion, string apiUrl)
        {
            // Only the username and password are URL-encoded; the token and OTP go into the form
            // body as given.
            username = WebUtility.UrlEncode(username);
            password = WebUtility.UrlEncode(password);

            var deviceAndTokens = string.Empty;
            // A trusted device token takes precedence over an OTP. With neither, the body ends
            // with a bare &, and the bool is interpolated as True.
            if (!string.IsNullOrEmpty(trustedDeviceToken))
            {
                deviceAndTokens = $"trusted_device_token={trustedDeviceToken}";
            }
            else if (!string.IsNullOrEmpty(otp))
            {
                deviceAndTokens = $"otp={otp}&trust_device={true}";
            }

            // apiUrl is joined without a separator, so it must end with a slash.
            var apiUrlAuth = $"{apiUrl}v2/user/authenticate";
            var postData = $"grant_type=password&username={username}&password={password}&{deviceAndTokens}";
            var message = Encoding.UTF8.GetBytes(postData);

            var response = PerformPost(apiUrlAuth, message, "application/x-www-form-urlencoded", null, null, "Bearer").Result;

            if (response.ResponseCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<AuthenticateResponse>(response.Message);
            }

            if (response.ResponseCode == HttpStatusCode.BadRequest)
            {
                // On 400 the error code becomes the exception message and the error text becomes
                // the inner exception, so callers can branch on the code.
                throw new Exception(GetErrorCode(response.Message), new Exception(GetErrorMessage(response.Message)));
            }

            throw new Exception(GetErrorMessage(response.Message));
        }
        
        public Api.Model.v3.User UserGet(string token, string apiUrl)
        {
            // retrieve ALL roles for the user: used in subsequent code to determine all areas to which the user has access
            var allUserRoles = Enum.GetValues(typeof(Api.Model.Enums.Roles)).Cast<int>().ToArray();
            var userRolesQueryParam = $"roleIds={string.Join(",", allUserRoles)}";
            
            var userUrl = $"{apiUrl}v3/user?{userRolesQueryParam}";

            var response = PerformGet(userUrl, token, "Bearer").Result;
            // A null response yields null rather than an exception.
            if (response == null)
            {
                return null;
            }

            if (response.ResponseCode != HttpStatusCode.OK)
            {
                throw new Exception(GetErrorMessage(response.Message));
            }

            var user = JsonConvert.DeserializeObject<Api.Model.v3.User>(response.Message);
            return user;
        }
    }
}
