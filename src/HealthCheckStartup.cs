/*
 * Registers and exposes HTTP health checks, choosing which ones from a HealthCheckType flag set.
 * AddAppHealthChecks registers the StartupHealthCheck singleton and adds one tagged check per
 * selected flag. UseAppHealthChecks adds a middleware and maps one endpoint per flag, each
 * filtering checks by that flag's tag. It then arranges for the startup check to turn ready once
 * the host reports it has started. The two calls take their flags separately, so passing the same
 * value keeps every mapped endpoint matched to checks that were registered.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sellerix.EnumerableExtensions;

namespace Sellerix.HealthCheck
{
    public static class HealthCheckStartup
    {
        /// <summary>
        /// <para>Зарегистрировать проверки состояния сервиса.</para>
        /// <para>Возможные настройки в конфигурации:</para>
        /// <para>- строка подключения к базе данных</para>
        /// <para>- подключение к брокеру сообщений</para>
        /// <para>- подключение к redis</para>
        /// </summary>
        public static void AddAppHealthChecks(
            this IServiceCollection services,
            IConfiguration? configuration = null,
            HealthCheckType healthCheckServices = HealthCheckType.Api)
        {
            // None returns before anything is registered, not even the StartupHealthCheck
            // singleton.
            if (healthCheckServices == HealthCheckType.None)
            {
                return;
            }

            // AddCheck<T> resolves the check from the container when one is registered.
            // Registering it as a singleton makes InitializeReadyState set IsReady on the same
            // instance the "startup" check reads.
            services.AddSingleton<StartupHealthCheck>();

            // Each helper returns the builder unchanged when its flag is off, so the whole chain
            // can run for any flag set.
            services
                .AddHealthChecks()
                .AddApiHealthCheck(healthCheckServices)
                .AddDbHealthCheck(configuration, healthCheckServices)
                .AddRabbitMqHealthCheck(configuration, healthCheckServices)
                .AddRedisHealthCheck(configuration, healthCheckServices)
                .AddSignalRHealthCheck(configuration, healthCheckServices);
        }

        public static void UseAppHealthChecks(
            this IApplicationBuilder app,
            HealthCheckType healthCheckServices = HealthCheckType.Api)
        {
            if (healthCheckServices == HealthCheckType.None)
            {
                return;
            }

            // The middleware is added ahead of the endpoint mappings below.
            app.UseMiddleware<HealthCheckMiddleware>();

            app.UseEndpoints(endpoints =>
            {
                // Each Map helper mirrors an Add helper, and the tag filter it uses must match the
                // tag given at registration.
                endpoints.MapApiHealthCheck(healthCheckServices);
                endpoints.MapDbHealthCheck(healthCheckServices);
                endpoints.MapRabbitMqHealthCheck(healthCheckServices);
                endpoints.MapRedisHealthCheck(healthCheckServices);
                endpoints.MapSignalRHealthCheck(healthCheckServices);
            });

            // This runs after mapping, so readiness is wired only when health checks are in use.
            app.InitializeReadyState();
        }

        private static IHealthChecksBuilder AddApiHealthCheck(
            this IHealthChecksBuilder healthCheckBuilder,
            HealthCheckType healthCheckServices)
        {
            // Flags combine bitwise. For example, Api | Db is 0x03, so HasFlag(Api) and
            // HasFlag(Db) are true while HasFlag(Redis) is false.
            if (healthCheckServices.HasFlag(HealthCheckType.Api))
            {
                healthCheckBuilder.AddCheck<StartupHealthCheck>("startup", tags: new[] { "api" });
            }

            return healthCheckBuilder;
        }

        private static IHealthChecksBuilder AddDbHealthCheck(
            this IHealthChecksBuilder healthCheckBuilder,
            IConfiguration? configuration,
            HealthCheckType healthCheckServices)
        {
            // The database check needs configuration. With a null configuration no db check is
            // added even when the Db flag is set.
            if (healthCheckServices.HasFlag(HealthCheckType.Db) && configuration != null)
            {
                // Each child of the ConnectionStrings section gets its own PostgreSQL check that
                // runs SELECT 1. The checks are named from the index the For helper passes, and a
                // null value becomes an empty string.
                configuration
                    .GetSection("ConnectionStrings")
                    .GetChildren()
                    .EmptyIfNull()
                    .For((cs, index) => healthCheckBuilder
                        .AddNpgSql(
                            cs.Value ?? string.Empty,
                            "SELECT 1;",
                            name: $"db_{index}",
                            tags: new[] { "db" }), 0);
            }

            return healthCheckBuilder;
        }

        private static IHealthChecksBuilder AddRabbitMqHealthCheck(
            this IHealthChecksBuilder healthCheckBuilder,
            IConfiguration? configuration,
            HealthCheckType healthCheckServices)
        {
            // Unlike the database check, this one is added even without configuration, using an
            // empty URI.
            if (healthCheckServices.HasFlag(HealthCheckType.RabbitMq))
            {
                healthCheckBuilder.AddRabbitMQ(
                    configuration?.GetSection("RabbitMq:Uri").Value ?? string.Empty,
                    sslOption: null,
                    name: "rabbit",
                    tags: new[] { "rabbit" });
            }

            return healthCheckBuilder;
        }

        private static IHealthChecksBuilder AddRedisHealthCheck(
            this IHealthChecksBuilder healthCheckBuilder,
            IConfiguration? configuration,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.Redis))
            {
                // Server and port are joined with a colon. For example, Server "cache" and Port
                // "6379" give "cache:6379".
                healthCheckBuilder.AddRedis(
                    $"{configuration?.GetSection("Redis:Server").Value}:{configuration?.GetSection("Redis:Port").Value}",
                    name: "redis",
                    tags: new[] { "redis" });
            }

            return healthCheckBuilder;
        }

        private static IHealthChecksBuilder AddSignalRHealthCheck(
            this IHealthChecksBuilder healthCheckBuilder,
            IConfiguration? configuration,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.SignalR))
            {
                // The hub connection is supplied through a factory rather than built once at
                // registration.
                healthCheckBuilder.AddSignalRHub(
                    () => new HubConnectionBuilder()
                            .WithUrl("https://localhost:5006/signalr",
                                     options => options.UseDefaultCredentials = true)
                            .Build(),
                    name: "signalr",
                    tags: new[] { "signalr" });
            }

            return healthCheckBuilder;
        }

        private static void MapApiHealthCheck(
            this IEndpointRouteBuilder endpoints,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.Api))
            {
                // The startup and readiness endpoints both run only "api"-tagged checks. That is
                // the StartupHealthCheck, which stays Unhealthy until IsReady is set.
                endpoints.MapHealthChecks(
                    "/health/startup",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("api") });

                endpoints.MapHealthChecks(
                    "/health/readyness",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("api") });

                // A predicate that is always false runs no checks, so this endpoint reports
                // Healthy whenever the app can answer a request.
                endpoints.MapHealthChecks(
                    "/health/liveness",
                    new HealthCheckOptions { Predicate = _ => false });
            }
        }

        private static void MapDbHealthCheck(
            this IEndpointRouteBuilder endpoints,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.Db))
            {
                // All db_N checks share the "db" tag, so one unhealthy database makes this
                // endpoint report Unhealthy.
                endpoints.MapHealthChecks(
                    "/health/db",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("db") });
            }
        }

        private static void MapRabbitMqHealthCheck(
            this IEndpointRouteBuilder endpoints,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.RabbitMq))
            {
                endpoints.MapHealthChecks(
                    "/health/rabbit",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("rabbit") });
            }
        }

        private static void MapRedisHealthCheck(
            this IEndpointRouteBuilder endpoints,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.Redis))
            {
                endpoints.MapHealthChecks(
                    "/health/redis",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("redis") });
            }
        }

        private static void MapSignalRHealthCheck(
            this IEndpointRouteBuilder endpoints,
            HealthCheckType healthCheckServices)
        {
            if (healthCheckServices.HasFlag(HealthCheckType.SignalR))
            {
                endpoints.MapHealthChecks(
                    "/health/signalr",
                    new HealthCheckOptions { Predicate = hc => hc.Tags.Contains("signalr") });
            }
        }

        private static void InitializeReadyState(this IApplicationBuilder app)
        {
            // ApplicationServices is the root provider, so it returns the same singleton the
            // health check uses.
            var appServices = app.ApplicationServices;
            var lifetime = appServices.GetRequiredService<IHostApplicationLifetime>();

            // ApplicationStarted is a cancellation token. If the host has already started,
            // Register runs the callback at once.
            lifetime.ApplicationStarted.Register(() =>
            {
                // From here the "startup" check returns Healthy, so the startup and readiness
                // endpoints start passing.
                appServices.GetRequiredService<StartupHealthCheck>().IsReady = true;
            });
        }
    }
}
