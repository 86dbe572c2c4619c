/*
 * Starts in-process apps with chosen probe flags and checks what their endpoints answer and which
 * checks they register. StartAsync builds and starts each host, GetAsync reduces a response to
 * "status body", and ReportAsync runs the registered checks directly. EarlyRequest, a lifecycle
 * hosted service, records what a request gets before startup completes. In-memory overrides break
 * one dependency at a time so its probe turns 503.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Sellerix.HealthCheck.Tests
{
    public class HealthCheckStartupTests
    {
        /// <summary>
        /// Starts an app the way a caller does, with the example's appsettings.json and the given overrides.
        /// </summary>
        private static async Task<WebApplication> StartAsync(
            HealthCheckType type,
            bool configured = true,
            params (string Key, string? Value)[] overrides)
        {
            // The content root is the test output folder, so CreateBuilder reads the
            // appsettings.json found there.
            var builder = WebApplication.CreateBuilder(
                new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            // Requests stay in-process through GetTestClient, and EarlyRequest relies on the
            // server being a TestServer.
            builder.WebHost.UseTestServer();
            // Added after appsettings.json, so these keys win; a null value, as for RabbitMq:Uri,
            // hides the file's value.
            builder.Configuration.AddInMemoryCollection(overrides.Select(o => KeyValuePair.Create(o.Key, o.Value)));
            // One singleton serves as both service and hosted service, so tests can fetch the
            // instance and read its Answer.
            builder.Services.AddSingleton<EarlyRequest>().AddHostedService(sp => sp.GetRequiredService<EarlyRequest>());
            // With configured false a null configuration is passed, which the Db case expects to
            // register no checks.
            builder.Services.AddAppHealthChecks(configured ? builder.Configuration : null, type);
            var app = builder.Build();
            app.UseRouting();
            app.UseAppHealthChecks(type);
            app.MapGet("/", () => "app");
            // Returns only after every hosted service, including EarlyRequest.StartedAsync, has
            // run, so Answer is set by now.
            await app.StartAsync();
            return app;
        }

        private static async Task<string> GetAsync(IHost app, string path)
        {
            var response = await app.GetTestClient().GetAsync(path);
            // A 404 with an empty body gives "404 ", the form the assertions compare against.
            return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
        }

        /// <summary>
        /// Runs every registered check regardless of endpoint, so entry names and per-check
        /// statuses can be asserted.
        /// </summary>
        private static Task<HealthReport> ReportAsync(IHost app) =>
            app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();

        [Fact]
        public async Task Requests_before_the_host_has_started_get_500_and_never_reach_the_app()
        {
            await using var app = await StartAsync(HealthCheckType.Api);

            // The request made during startup got 500 with the starting message, while the same
            // request after start reaches the route.
            Assert.Equal("500 The application is still starting.", app.Services.GetRequiredService<EarlyRequest>().Answer);
            Assert.Equal("200 app", await GetAsync(app, "/"));
        }

        [Fact]
        public async Task Api_probes_are_healthy_once_started()
        {
            await using var app = await StartAsync(HealthCheckType.Api);

            foreach (var probe in new[] { "startup", "readyness", "liveness" })
            {
                Assert.Equal("200 Healthy", await GetAsync(app, $"/health/{probe}"));
            }
        }

        [Fact]
        public async Task Db_probe_checks_every_connection_string()
        {
            await using (var app = await StartAsync(HealthCheckType.Db))
            {
                Assert.Equal("200 Healthy", await GetAsync(app, "/health/db"));
            }

            // Adds a second connection string at port 1, where nothing listens; one failing entry
            // makes the db endpoint 503 while the first stays Healthy, entries being named by
            // index.
            await using var broken = await StartAsync(
                HealthCheckType.Db, true, ("ConnectionStrings:Second", "Host=127.0.0.1;Port=1;Username=postgres"));
            Assert.Equal("503 Unhealthy", await GetAsync(broken, "/health/db"));
            var report = await ReportAsync(broken);
            Assert.Equal(HealthStatus.Healthy, report.Entries["db_0"].Status);
            Assert.Equal(HealthStatus.Unhealthy, report.Entries["db_1"].Status);
        }

        [Fact]
        public async Task Rabbit_probe_is_unhealthy_without_uri()
        {
            await using (var app = await StartAsync(HealthCheckType.RabbitMq))
            {
                Assert.Equal("200 Healthy", await GetAsync(app, "/health/rabbit"));
            }

            // The app still starts without a URI, and only the probe reports 503.
            await using var missing = await StartAsync(HealthCheckType.RabbitMq, true, ("RabbitMq:Uri", null));
            Assert.Equal("503 Unhealthy", await GetAsync(missing, "/health/rabbit"));
        }

        [Fact]
        public async Task Redis_probe_is_unhealthy_on_a_closed_port()
        {
            await using (var app = await StartAsync(HealthCheckType.Redis))
            {
                Assert.Equal("200 Healthy", await GetAsync(app, "/health/redis"));
            }

            // Nothing listens on port 1, so the Redis check fails.
            await using var closed = await StartAsync(HealthCheckType.Redis, true, ("Redis:Port", "1"));
            Assert.Equal("503 Unhealthy", await GetAsync(closed, "/health/redis"));
        }

        [Fact]
        public async Task SignalR_probe_is_healthy_while_the_hub_runs()
        {
            // Passes only while a hub answers at the configured SignalR address.
            await using var app = await StartAsync(HealthCheckType.SignalR);

            Assert.Equal("200 Healthy", await GetAsync(app, "/health/signalr"));
        }

        [Fact]
        public async Task Only_flagged_probes_are_registered_and_mapped()
        {
            // Api plus Redis yields no db route and exactly the redis and startup checks; Order
            // makes the comparison ignore registration order.
            await using (var app = await StartAsync(HealthCheckType.Api | HealthCheckType.Redis))
            {
                Assert.Equal("404 ", await GetAsync(app, "/health/db"));
                Assert.Equal(new[] { "redis", "startup" }, (await ReportAsync(app)).Entries.Keys.Order());
            }

            await using (var app = await StartAsync(HealthCheckType.All))
            {
                foreach (var probe in new[] { "startup", "readyness", "liveness", "db", "rabbit", "redis", "signalr" })
                {
                    Assert.Equal("200 Healthy", await GetAsync(app, $"/health/{probe}"));
                }
            }

            // Without configuration the Db flag registers no checks at all.
            await using (var app = await StartAsync(HealthCheckType.Db, configured: false))
            {
                Assert.Empty((await ReportAsync(app)).Entries);
            }

            // With no flags the early request reaches the app, no probe routes exist and no
            // HealthCheckService is registered.
            await using var none = await StartAsync(HealthCheckType.None);
            Assert.Equal("200 app", none.Services.GetRequiredService<EarlyRequest>().Answer);
            Assert.Equal("404 ", await GetAsync(none, "/health/liveness"));
            Assert.Null(none.Services.GetService<HealthCheckService>());
        }

        /// <summary>
        /// Asks for "/" after every hosted service has started and before ApplicationStarted fires.
        /// </summary>
        private sealed class EarlyRequest(IServer server) : IHostedLifecycleService
        {
            public string? Answer { get; private set; }

            /// <summary>
            /// The request goes through the real pipeline, so whatever answers traffic before
            /// ApplicationStarted answers it here.
            /// </summary>
            public async Task StartedAsync(CancellationToken cancellationToken)
            {
                // This cast throws under any server other than TestServer.
                var response = await ((TestServer)server).CreateClient().GetAsync("/", cancellationToken);
                Answer = $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync(cancellationToken)}";
            }

            /// <summary>
            /// The other lifecycle hooks have nothing to do.
            /// </summary>
            public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
