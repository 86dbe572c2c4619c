/*
 * Bit flags choosing health checks to register and map; values combine bitwise.
 */
namespace Sellerix.HealthCheck
{
    [Flags]
    public enum HealthCheckType : byte
    {
        None = 0x00,
        Api = 0x01,
        Db = 0x02,
        RabbitMq = 0x04,
        Redis = 0x08,
        SignalR = 0x10,
        All = 0xFF,
    }
}
