using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Sellerix.HealthCheck
{
    /// <summary>
    /// Пробник для readiness probe.
    /// </summary>
    internal class StartupHealthCheck : IHealthCheck
    {
        /// <summary>
        /// Written from the lifetime callback and read by request threads, so volatile keeps reads
        /// current.
        /// </summary>
        private volatile bool _isReady;

        public bool IsReady
        {
            get => _isReady;
            set => _isReady = value;
        }

        /// <summary>
        /// True once IsReady is set; until then false, with a message that the application is still starting.
        /// </summary>
        public bool HasFinished(out string message)
        {
            message = _isReady ? string.Empty : "The application is still starting.";
            return _isReady;
        }

        public Task<HealthCheckResult> CheckHealthAsync(
            HealthCheckContext context,
            CancellationToken cancellationToken = default)
        {
            // Reports Unhealthy until IsReady is set, which keeps startup and readiness probes
            // failing during startup.
            return Task.FromResult(_isReady
                                       ? HealthCheckResult.Healthy()
                                       : HealthCheckResult.Unhealthy());
        }
    }
}
