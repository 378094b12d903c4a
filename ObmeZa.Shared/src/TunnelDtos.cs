/*
 * Plain data classes for tunnel listings, details, peers, status, statistics, log pages,
 * state-change events, TOTP setup and update-preparation progress, with no behaviour of their own.
 * Strings and lists start out empty rather than null, so a new instance can be read without null
 * checks on those members.
 */
namespace ObmeZa.Shared;

/// <summary>Listeneintrag eines Tunnels mit Zustand, Routing-Eigenschaften und Optionen.</summary>
public sealed class TunnelSummary
{
    public string Name { get; set; } = string.Empty;
    public TunnelState State { get; set; }
    public string? Endpoint { get; set; }
    public int PeerCount { get; set; }
    public bool RoutesAllIpv4 { get; set; }
    public bool RoutesAllIpv6 { get; set; }
    public bool RoutingTableOff { get; set; }
    public bool HasDns { get; set; }
    public bool LockdownPossible { get; set; }
    public bool FullTunnelIpv4 { get; set; }
    public bool FullTunnelIpv6 { get; set; }
    public bool Lockdown { get; set; }
    public bool AutoConnect { get; set; }
    public bool AutoConnectPending { get; set; }
    public bool TotpEnabled { get; set; }
    public string? LocalNetworkConflict { get; set; }
    public long TotalRxBytes { get; set; }
    public long TotalTxBytes { get; set; }
}

/// <summary>Details eines Tunnels. Enthält nie einen Schlüssel, nur Fingerabdrücke.</summary>
public sealed class TunnelDetail
{
    /// <summary>
    /// Nests the list entry, so a detail carries the same state and routing flags as the tunnel's
    /// summary.
    /// </summary>
    public TunnelSummary Summary { get; set; } = new();
    public List<string> Addresses { get; set; } = [];
    public List<string> Dns { get; set; } = [];
    public List<string> SearchDomains { get; set; } = [];
    public int? Mtu { get; set; }
    public int? ListenPort { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public List<PeerDetail> Peers { get; set; } = [];
}

/// <summary>Eine Gegenstelle ohne Schlüssel.</summary>
public sealed class PeerDetail
{
    public string? PublicKeyFingerprint { get; set; }
    public string? Endpoint { get; set; }
    public List<string> AllowedIps { get; set; } = [];
    public int? PersistentKeepalive { get; set; }
    public bool HasPresharedKey { get; set; }
}

public sealed class TunnelStatus
{
    public TunnelState State { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? Since { get; set; }
}

public sealed class TunnelStats
{
    public bool Available { get; set; }
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public long TotalRxBytes { get; set; }
    public long TotalTxBytes { get; set; }
    public int? LatencyMs { get; set; }
    public DateTimeOffset? LastHandshake { get; set; }
}

public sealed class LogLine
{
    public DateTimeOffset Timestamp { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>Protokollzeilen; <see cref="Cursor"/> ist die Folgenummer der letzten gelieferten Zeile.</summary>
public sealed class LogResponse
{
    /// <summary>
    /// Nullable, so a response can carry no cursor at all.
    /// </summary>
    public uint? Cursor { get; set; }
    public List<LogLine> Lines { get; set; } = [];
}

public sealed class TunnelStateChangedEvent
{
    /// <summary>
    /// Identifies which tunnel the reported State and LastError belong to.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public TunnelState State { get; set; }
    public string? LastError { get; set; }
}

public sealed class TotpSetupResponse
{
    public string SetupId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public string OtpAuthUri { get; set; } = string.Empty;
}

/// <summary>
/// UpdatePreparer moves through these as Idle, then Downloading, then Validating, and ends in Ready
/// or Failed; Failed can also follow directly from Downloading.
/// </summary>
public enum UpdatePreparationStage
{
    Idle,
    Downloading,
    Validating,
    Ready,
    Failed
}

/// <summary>Stand der Vorbereitung einer Aktualisierung durch den Dienst.</summary>
public sealed class UpdatePreparationStatus
{
    /// <summary>
    /// Which members are filled depends on Stage: UpdatePreparer sets PackagePath only for Ready
    /// and UserMessage only for Failed, and leaves the byte counts at their defaults on failure.
    /// </summary>
    public UpdatePreparationStage Stage { get; set; }
    public string? Version { get; set; }
    public string? UserMessage { get; set; }
    public long BytesDownloaded { get; set; }
    public long? BytesTotal { get; set; }
    public string? PackagePath { get; set; }
}
