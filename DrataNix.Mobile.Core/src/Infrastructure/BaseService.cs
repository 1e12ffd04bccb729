/*
 * Wraps an injected HTTP client so derived services can send GET, POST, PATCH and DELETE requests
 * and get back one HttpResponse shape. Each Perform method sends through the client.
 * GetHttpResponse then reads the body, unwraps it if it is a JSON string, and uses the status code
 * to decide whether to return or throw. Success, 400 and 403 are returned for the caller to
 * inspect. 401 becomes UserNotAuthenticatedException, and any other failing status becomes a plain
 * Exception whose message comes from GetErrorMessage. Only GET has a timeout, after which it
 * returns null.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class BaseService
    {
        private readonly IHttpClient _client;
        /// <summary>
        /// Ten seconds; PerformGet races the request against a delay of this length.
        /// </summary>
        private const int GetRequestTimeoutMs = 10000;

        public BaseService(IHttpClient client)
        {
            _client = client;
        }

        private async Task<string> GetStringFromResponse(HttpResponseMessage response)
        {
            var responseContent = await response.Content.ReadAsStringAsync();

            try
            {
                // A body that is a JSON string literal such as "\"ok\"" becomes the bare text ok.
                // A body that is not a JSON string throws here, and the text as read is kept.
                responseContent = JsonConvert.DeserializeObject<string>(responseContent);
            }
            catch (Exception)
            {
                // ignored
            }

            return responseContent;
        }

        private async Task<HttpResponse> GetHttpResponse(HttpResponseMessage response)
        {
            var responseContent = await GetStringFromResponse(response);

            // Message holds the possibly unwrapped text, while Content keeps the response's
            // HttpContent object for callers that need it.
            var resp = new HttpResponse
            {
                ResponseCode = response.StatusCode,
                Message = responseContent,
                Content = response.Content
            };

            if(response.IsSuccessStatusCode)
                return resp;
            

            switch (response.StatusCode)
            {
                // Bad request and forbidden fall through to be returned rather than thrown, so
                // callers must check ResponseCode before trusting Message.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Forbidden:
                    return resp;
                case HttpStatusCode.Unauthorized:
                    throw new UserNotAuthenticatedException();
                default:
                    // The exception text is the server's error message when the body parses as an
                    // ErrorResponse, otherwise the raw body.
                    throw new Exception(GetErrorMessage(responseContent));
            }
        }

        protected async Task<HttpResponse> PerformDelete(string url, string authorizationToken = null, string authorizationMethod = "Bearer")
        {
            var response = await _client.DeleteAsync(url, authorizationToken, null, authorizationMethod);

            var res = await GetHttpResponse(response);
            return res;
        }

        protected async Task<HttpResponse> PerformGet(string url, string authorizationToken = null, string authorizationMethod = "Bearer")
        {
            var requestTask = _client.GetAsync(url, authorizationToken, authorizationMethod);
            // Task.WhenAny completes with whichever task finishes first. If the delay wins, the
            // request is not cancelled; its result is just never used.
            var completedTask = await Task.WhenAny(requestTask, Task.Delay(GetRequestTimeoutMs));

            if (completedTask == requestTask)
            {
                // The request task has already completed, so Result does not block; a faulted
                // request throws here wrapped in an AggregateException.
                var res = await GetHttpResponse(requestTask.Result);
                return res;
            }

            // Timeout in DI client achieved
            return null;
        }

        /// <summary>
        /// requestId and authorizationMethod go straight to the client, and the response gets the
        /// same status handling as the other verbs.
        /// </summary>
        protected async Task<HttpResponse> PerformPost(string url, byte[] data, string contentType, string authorizationToken = null, string requestId = null, string authorizationMethod = "Bearer")
        {
            var response = await _client.PostDataAsync(url, data, contentType, authorizationToken, requestId, authorizationMethod);
            var res = await GetHttpResponse(response);
            return res;
        }

        protected async Task<HttpResponse> PerformPatch(string url, byte[] data, string contentType, string authorizationToken = null, string requestId = null, string authorizationMethod = "Bearer")
        {
            var response = await _client.PatchDataAsync(url, data, contentType, authorizationToken, requestId, authorizationMethod);
            var res = await GetHttpResponse(response);
            return res;
        }

        protected string GetErrorMessage(string response)
        {
            try
            {
                var error = JsonConvert.DeserializeObject<ErrorResponse>(response);
                // Prefers Message and falls back to ErrorDescription when Message is null or
                // empty. Only JSON parse failures are caught, so other exceptions propagate.
                return !string.IsNullOrEmpty(error.Message) ? error.Message : error.ErrorDescription;
            }
            catch (Exception e) when (e is JsonSerializationException || e is JsonReaderException)
            {
                // Not an identity error
                return response;
            }
        }

        protected string GetErrorCode(string response)
        {
            try
            {
                var error = JsonConvert.DeserializeObject<ErrorResponse>(response);
                // Uses the ErrorUri field as the code; any exception, including a parse failure,
                // yields an empty string instead.
                return error.ErrorUri;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
