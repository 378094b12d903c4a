namespace ObmeZa.Shared;

/// <summary>Der Abschnitt <c>[Interface]</c> einer WireGuard-Konfiguration.</summary>
public sealed class WgInterface
{
    public string? PrivateKey { get; set; }

    public int? ListenPort { get; set; }

    public int? Mtu { get; set; }

    public List<string> Addresses { get; } = [];

    public List<string> Dns { get; } = [];

    public List<string> SearchDomains { get; } = [];

    /// <summary><c>Table = off</c>: die Verbindung setzt keine Routen.</summary>
    public bool TableOff { get; set; }
}

/// <summary>Ein Abschnitt <c>[Peer]</c> einer WireGuard-Konfiguration.</summary>
public sealed class WgPeer
{
    public string? PublicKey { get; set; }

    public string? PresharedKey { get; set; }

    public List<string> AllowedIps { get; } = [];

    public string? Endpoint { get; set; }

    public int? PersistentKeepalive { get; set; }
}
