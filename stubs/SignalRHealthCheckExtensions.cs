// Replaces AddSignalRHub: its package (AspNetCore.HealthChecks.SignalR) is not served here.
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class SignalRHealthCheckBuilderExtensions
    {
        /// <summary>
        /// Builds a connection with the factory, starts and stops it; Healthy when both succeed, else
        /// failureStatus (Unhealthy by default) with the exception.
        /// </summary>
        public static IHealthChecksBuilder AddSignalRHub(
            this IHealthChecksBuilder builder,
            Func<HubConnection> hubConnectionBuilder,
            string? name = null,
            HealthStatus? failureStatus = null,
            IEnumerable<string>? tags = null,
            TimeSpan? timeout = null) =>
            builder.AddAsyncCheck(
                name ?? "signalr",
                async cancellationToken =>
                {
                    try
                    {
                        await using var connection = hubConnectionBuilder();
                        await connection.StartAsync(cancellationToken);
                        await connection.StopAsync(cancellationToken);
                        return HealthCheckResult.Healthy();
                    }
                    catch (Exception ex)
                    {
                        return new HealthCheckResult(failureStatus ?? HealthStatus.Unhealthy, exception: ex);
                    }
                },
                tags,
                timeout);
    }
}
