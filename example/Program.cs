/*
 * Registers every health probe from configuration, maps them, and serves one route.
 */
using Sellerix.HealthCheck;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAppHealthChecks(builder.Configuration, HealthCheckType.All);
var app = builder.Build();
app.UseRouting();
app.UseAppHealthChecks(HealthCheckType.All);
app.MapGet("/", () => "Hello");
app.Run();
