namespace ObmeZa.Service.Security;

/// <summary>
/// Zugriffsschutz einer Zustandsdatei.
/// </summary>
internal enum FileProtection
{
    /// <summary>
    /// Each value selects one access rule set for a state file.
    /// </summary>
    Private,
    ReadOnlyForUsers
}

/// <summary>
/// Zugriffsschutz eines Zustandsverzeichnisses.
/// </summary>
internal enum DirectoryProtection
{
    /// <summary>
    /// DataRoot is a separate rule set for the data root directory.
    /// </summary>
    Private,
    DataRoot,
    ReadOnlyForUsers
}
