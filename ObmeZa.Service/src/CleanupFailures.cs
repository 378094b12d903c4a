namespace ObmeZa.Service;

/// <summary>
/// Bereiche, deren Bereinigung fehlgeschlagen ist.
/// </summary>
[Flags]
internal enum CleanupFailures
{
    /// <summary>
    /// Values are powers of two so several failed areas combine into one value.
    /// </summary>
    None = 0,
    TunnelServices = 1,
    RuntimeFiles = 2,
    ConfigStore = 4
}
