/*
 * Implements a monitor inventory that always reports zero monitors, usable through one shared
 * instance.
 */
using XRemote.Abstractions;

namespace XRemote.App.Platform;

public sealed class EmptyMonitorInventory : IMonitorInventory
{
    public static EmptyMonitorInventory Instance { get; } = new();

    public Task<IReadOnlyList<MonitorGeometry>> ListAsync(CancellationToken cancellationToken)
    {
        // Completes synchronously with a shared empty array and never checks the cancellation
        // token.
        return Task.FromResult<IReadOnlyList<MonitorGeometry>>(Array.Empty<MonitorGeometry>());
    }
}
