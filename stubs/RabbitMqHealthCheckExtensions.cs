// Replaces the AddRabbitMQ overload that takes a connection URI: AspNetCore.HealthChecks.Rabbitmq 9.0.0,
// the only version served, has only the factory overloads, so this one hands on to them.
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RabbitMQ.Client;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class RabbitMqUriHealthCheckBuilderExtensions
    {
        /// <summary>
        /// Checks the broker at the URI. The URI is read when the check runs, so a missing one makes the
        /// check fail instead of the start; the connection is kept once it opens and recovers by itself.
        /// </summary>
        public static IHealthChecksBuilder AddRabbitMQ(
            this IHealthChecksBuilder builder,
            string rabbitConnectionString,
            SslOption? sslOption = null,
            string? name = null,
            HealthStatus? failureStatus = null,
            IEnumerable<string>? tags = null,
            TimeSpan? timeout = null)
        {
            IConnection? connection = null;
            return builder.AddRabbitMQ(
                async _ => connection ??= await new ConnectionFactory
                {
                    Ssl = sslOption ?? new SslOption(),
                    Uri = new Uri(rabbitConnectionString)
                }.CreateConnectionAsync(),
                name,
                failureStatus,
                tags,
                timeout);
        }
    }
}
