using Microsoft.AspNetCore.Http;
using System.Net;

namespace Sellerix.HealthCheck
{
    internal static class HttpResponseExtensions
    {
        /// <summary>
        /// Sets the status code and writes the message as the response body.
        /// </summary>
        public static Task SetStatusAndResult(this HttpResponse response, HttpStatusCode status, string message)
        {
            response.StatusCode = (int)status;
            return response.WriteAsync(message);
        }
    }
}
