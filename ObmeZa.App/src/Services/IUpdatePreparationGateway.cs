using ObmeZa.Shared;

namespace ObmeZa.App.Services;

/// <summary>
/// Narrow seam over the local-service calls the update orchestrator owns.
/// </summary>
public interface IUpdatePreparationGateway
{
    /// <summary>True when the service performs update staging.</summary>
    bool IsUpdateStagingSupported { get; }

    /// <summary>Prepare/stage step for <paramref name="expectedVersion"/>;
    /// returns the service's current snapshot.</summary>
    Task<UpdatePreparationStatus> PrepareUpdateAsync(string expectedVersion, CancellationToken ct);

    /// <summary>Poll of the service's current snapshot.</summary>
    Task<UpdatePreparationStatus> GetUpdatePreparationAsync(CancellationToken ct);
}
