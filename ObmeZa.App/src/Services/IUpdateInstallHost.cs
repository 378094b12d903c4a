using ObmeZa.App.ViewModels;
using ObmeZa.Shared;
using ObmeZa.Shared.Updates;

namespace ObmeZa.App.Services;

/// <summary>
/// Narrow seam over the host window the update orchestrator needs:
/// tunnel snapshots, the install confirmation, disconnect /
/// reconnect of the user's active tunnels, error reporting, and the
/// final exit.
/// </summary>
public interface IUpdateInstallHost
{
    /// <summary>Tunnel names holding shared VPN state.</summary>
    IReadOnlyList<string> GetTunnelNamesHoldingNetwork();

    /// <summary>Tunnel names that are running right now.</summary>
    IReadOnlyList<string> GetRunningTunnelNames();

    /// <summary>True when the running service supports update
    /// preparation.</summary>
    bool IsUpdatePreparationSupported { get; }

    /// <summary>User confirmation before installing. Returns
    /// false on cancel.</summary>
    bool ConfirmInstall(UpdateVersion version, IReadOnlyList<string> activeTunnels);

    /// <summary>Asks the service to prepare the update for
    /// <paramref name="expectedVersion"/>.</summary>
    Task<UpdatePreparationStatus> PrepareUpdateAsync(string expectedVersion, CancellationToken ct);

    /// <summary>Poll of the service's current preparation
    /// snapshot.</summary>
    Task<UpdatePreparationStatus> GetUpdatePreparationAsync(CancellationToken ct);

    /// <summary>Disconnects every named tunnel. Returns
    /// false if a disconnect failed.</summary>
    Task<bool> DisconnectAllAsync(IReadOnlyList<string> names, CancellationToken ct);

    /// <summary>Reconnects the given tunnels.</summary>
    Task ReconnectAsync(IReadOnlyList<string> names, CancellationToken ct);

    /// <summary>Surfaces an update message to the user.</summary>
    void Report(string title, string message, bool error = false);

    /// <summary>Exits the application.</summary>
    void Shutdown();
}
