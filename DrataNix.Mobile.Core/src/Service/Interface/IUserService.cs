/*
 * Declares signing in with device name, credentials, one-time code, trusted-device token and app
 * version, which takes no access token, and loading the user for a token.
 */
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IUserService
    {
        AuthenticateResponse Authenticate(string deviceName, string username, string password, string otp, string trustedDeviceToken, string appVersion, string apiUrl);
        DrataNix.Api.Model.v3.User UserGet(string token, string apiUrl);
    }
}
