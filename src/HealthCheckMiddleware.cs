/*
 * Gates every request on startup completion: once the startup health check reports finished, the
 * request continues down the pipeline; before that, the response gets InternalServerError and the
 * check's message.
 */
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Threading.Tasks;

namespace Sellerix.HealthCheck;

class HealthCheckMiddleware
{
    private readonly RequestDelegate _next;

    public HealthCheckMiddleware(RequestDelegate next) => 
        _next = next;

    /// <summary>
    /// Taking the check as an InvokeAsync parameter rather than a constructor argument makes
    /// ASP.NET Core resolve it from each request's services.
    /// </summary>
    public Task InvokeAsync(HttpContext context, StartupHealthCheck hc) =>
        hc.HasFinished(out var message) switch
        {
            true => _next(context),
            _ => context.Response.SetStatusAndResult(HttpStatusCode.InternalServerError, message)
        };   
}
