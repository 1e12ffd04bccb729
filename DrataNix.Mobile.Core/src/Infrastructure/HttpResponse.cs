/*
 * Plain holder pairing a status code with response text and the response's content object.
 */
using System.Net;
using System.Net.Http;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class HttpResponse
    {
        public HttpStatusCode ResponseCode { get; set; }

        public string Message { get; set; }

        public HttpContent Content { get; set; }
    }
}
