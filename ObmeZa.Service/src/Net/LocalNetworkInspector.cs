using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObmeZa.Service.Config;
using Microsoft.Extensions.Logging;

namespace ObmeZa.Service.Net;

/// <summary>
/// Prüft, ob die über den Tunnel gerouteten Netze (AllowedIPs) mit einem Netz
/// kollidieren, in dem der <b>Client selbst</b> schon einen Adapter besitzt.
/// Das Ergebnis ist ein Hinweistext, kein Verbindungsabbruch.
/// </summary>
public sealed class LocalNetworkInspector
{
    /// <summary>
    /// Prefix lengths 0 and 1 are ignored on both the tunnel and the local side. A /1 still covers
    /// half of the address space.
    /// </summary>
    private const int SmallestConcretePrefix = 2;

    private readonly ILogger<LocalNetworkInspector> _logger;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(10);
    private IReadOnlyList<LocalNetwork>? _cache;
    private DateTimeOffset _cacheExpiry;
    private readonly object _sync = new();

    public LocalNetworkInspector(ILogger<LocalNetworkInspector> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Liefert einen deutschen Hinweistext über eine Kollision oder null, wenn
    /// keine erkennbar ist.
    /// </summary>
    public string? DescribeConflict(WgConfig? config)
    {
        if (config is null)
        {
            return null;
        }

        try
        {
            var locals = GetLocalNetworks();
            if (locals.Count == 0)
            {
                return null;
            }

            var conflicts = FindConflicts(config, locals);
            // BuildMessage is never reached with an empty list, which is why its networks[0]
            // access holds here.
            return conflicts.Count == 0 ? null : BuildMessage(conflicts);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Die Prüfung auf Netzüberschneidungen ist fehlgeschlagen.");
            return null;
        }
    }

    /// <summary>
    /// Liefert die Netze, die mit den in <paramref name="config"/> eingetragenen
    /// AllowedIPs kollidieren (leere Liste: keine Kollision).
    /// </summary>
    internal static IReadOnlyList<string> FindConflicts(
        WgConfig config, IReadOnlyList<LocalNetwork> locals)
    {
        var ownAddresses = new List<IPAddress>();
        foreach (var entry in config.Interface.Addresses)
        {
            if (WgConfig.TryParseCidr(entry, out var own, out _))
            {
                ownAddresses.Add(own);
            }
        }

        var conflicts = new List<string>();
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var peer in config.Peers)
        {
            foreach (var entry in peer.AllowedIps)
            {
                if (!WgConfig.TryParseCidr(entry, out var address, out var bits))
                {
                    continue;
                }

                // 0.0.0.0/0 im AllowedIPs dient der Antwort-Zustellung, nicht dem
                // Adressraum des Tunnels, und kollidiert mit nichts.
                if (bits < SmallestConcretePrefix)
                {
                    continue;
                }

                if (!IpPrefix.TryCreate(address, bits, out var ownTunnel))
                {
                    continue;
                }

                foreach (var local in locals)
                {
                    if (!ownTunnel.Overlaps(local.Prefix))
                    {
                        continue;
                    }

                    // Die eigene Tunnelschnittstelle zählt selbst zu den lokalen
                    // Netzen; wäre sie eine Ueberschneidung, stuende unsere IP in der
                    // Warnung, statt das Fremdnetz zu nennen.
                    if (IsOwnAddress(local.Address, ownAddresses))
                    {
                        continue;
                    }

                    // Immer das speziellere Netz (groessere Prefix-Laenge, also die
                    // echte Ueberschneidung) anzeigen und pro Kollision nur ein
                    // Ergebnis: liegt ein Netz unter dem anderen, erscheint das
                    // kleinere Prefix genau einmal in der Nennung.
                    var conflictNetwork = ownTunnel.Bits >= local.Prefix.Bits
                        ? ownTunnel.Display
                        : local.Prefix.Display;
                    if (reported.Add(conflictNetwork))
                    {
                        conflicts.Add(conflictNetwork);
                    }
                }
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Baut den Hinweistext aus den kollidierenden Netzen
    /// („Diese Verbindung umfasst …“).
    /// </summary>
    internal static string BuildMessage(IReadOnlyList<string> networks)
    {
        var others = networks.Count - 1;
        var subject = others switch
        {
            <= 0 => "das Netz " + networks[0] + ", in dem sich Ihr Computer gerade selbst befindet",
            1 => "das Netz " + networks[0] + " und ein weiteres Netz, in denen sich Ihr Computer gerade selbst befindet",
            _ => $"das Netz {networks[0]} und {others.ToString(System.Globalization.CultureInfo.InvariantCulture)} weitere Netze, "
                 + "in denen sich Ihr Computer gerade selbst befindet"
        };

        return new System.Text.StringBuilder()
            .Append("Diese Verbindung umfasst ")
            .Append(subject)
            .Append(". Geräte in Ihrem lokalen Netz — etwa Drucker oder Netzlaufwerke — sind während der ")
            .Append("Verbindung möglicherweise nicht erreichbar.")
            .ToString();
    }

    /// <summary>Prüft, ob das Ziel eine der eigenen Tunnelschnittstellen-Adressen ist.</summary>
    private static bool IsOwnAddress(IPAddress candidate,
        IReadOnlyList<IPAddress> ownAddresses)
    {
        foreach (var own in ownAddresses)
        {
            if (own.Equals(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Liefert die lokalen Netze; das Ergebnis wird für kurze Zeit zwischengespeichert.
    /// </summary>
    private IReadOnlyList<LocalNetwork> GetLocalNetworks()
    {
        // Concurrent callers wait here and reuse one enumeration instead of scanning the adapters
        // in parallel.
        lock (_sync)
        {
            if (_cache is not null && DateTimeOffset.UtcNow < _cacheExpiry)
            {
                return _cache;
            }

            // An empty list is cached as well, so after a failed enumeration no hint appears until
            // the 10 seconds have passed.
            var networks = EnumerateLocalNetworks();
            _cache = networks;
            // Expiry is measured from the end of the enumeration, so a slow scan does not shorten
            // the cache lifetime.
            _cacheExpiry = DateTimeOffset.UtcNow.Add(CacheDuration);
            return networks;
        }
    }

    /// <summary>
    /// Liest sämtliche aktiven Netzwerkschnittstellen aus. Jede Schnittstelle
    /// wird einzeln geschützt, damit eine fehlerhafte Zeile keine anderen
    /// Ergebnisse verwirft; eine Diagnose darf den Hinweis nie unterdrücken.
    /// </summary>
    private List<LocalNetwork> EnumerateLocalNetworks()
    {
        var result = new List<LocalNetwork>();
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Die Netzwerkschnittstellen konnten nicht aufgezählt werden.");
            return result;
        }

        foreach (var nic in interfaces)
        {
            try
            {
                // Only adapters that are up count. An adapter that throws is skipped, and the
                // remaining adapters are still evaluated.
                if (nic.OperationalStatus != OperationalStatus.Up || IsExcluded(nic))
                {
                    continue;
                }

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (TryDescribe(unicast, out var network))
                    {
                        result.Add(network);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Eine Netzwerkschnittstelle konnte nicht ausgewertet werden.");
            }
        }

        // Die Reihenfolge sorgt für stabile Hinweistexte und macht das Aufzählen
        // unabhängig von der Reihenfolge im Betriebssystem.
        result.Sort((a, b) => a.Prefix.CompareTo(b.Prefix));
        return result;
    }

    /// <summary>
    /// Schließt Schnittstellen aus, deren Subnetze keinen realen Konflikt
    /// darstellen: PPP, Loopback, Tunneladapter, WireGuard und der eigene
    /// VPN-Tunnel. Andernfalls meldet die Prüfung die eigene Tunneladresse.
    /// </summary>
    private static bool IsExcluded(NetworkInterface nic)
    {
        switch (nic.NetworkInterfaceType)
        {
            case NetworkInterfaceType.Ppp:
            case NetworkInterfaceType.Loopback:
            case NetworkInterfaceType.Tunnel:
                return true;
        }

        // Matching is case-insensitive. The WireGuard check looks at both the description and the
        // name, while the prefix check looks at the name only.
        return ContainsWireGuard(nic.Description) || ContainsWireGuard(nic.Name) || HasOwnNamePrefix(nic.Name);
    }

    private static bool ContainsWireGuard(string? value)
    {
        return value != null && value.Contains("WireGuard", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Schnittstellen mit dem Namenspräfix des eigenen Tunnels gehören zum VPN selbst.
    /// </summary>
    private static bool HasOwnNamePrefix(string? value)
    {
        return value != null && value.StartsWith("ELS-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wandelt eine Unicast-Adresse in ein verwertbares IPv4- oder IPv6-Netz um.
    /// Andere Adressfamilien, Loopback- und Link-Local-Adressen sowie zu kurze
    /// Präfixe liefern false.
    /// </summary>
    private static bool TryDescribe(UnicastIPAddressInformation unicast, out LocalNetwork network)
    {
        network = default;

        if (unicast is not { Address: { } address })
        {
            return false;
        }

        if (address.AddressFamily != AddressFamily.InterNetwork
            && address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return false;
        }

        if (IPAddress.IsLoopback(address) || IsLinkLocal(address))
        {
            return false;
        }

        var bits = ResolvePrefixLength(unicast, address);
        if (bits < SmallestConcretePrefix)
        {
            return false;
        }

        if (!IpPrefix.TryCreate(address, bits, out var prefix))
        {
            return false;
        }

        network = new LocalNetwork(address, prefix);
        return true;
    }

    /// <summary>
    /// Ermittelt die Präfixlänge aus <see cref="UnicastIPAddressInformation.PrefixLength"/>.
    /// Ist die Eigenschaft nicht verfügbar, wird sie über die IPv4-Netzmaske
    /// aufgelöst.
    /// </summary>
    private static int ResolvePrefixLength(UnicastIPAddressInformation unicast, IPAddress address)
    {
        try
        {
            var bits = unicast.PrefixLength;
            // A length of 0 or an exception here falls through to the IPv4 mask. IPv6 has no
            // fallback and returns 0, and TryDescribe then drops the address.
            if (bits > 0)
            {
                return bits;
            }
        }
        catch
        {
        }

        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return 0;
        }

        try
        {
            return MaskToPrefixLength(unicast.IPv4Mask);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Ermittelt die Präfixlänge aus der zusammenhängenden Eins-Folge einer
    /// IPv4-Subnetzmaske. Ungültige Masken liefern 0.
    /// </summary>
    internal static int MaskToPrefixLength(IPAddress? mask)
    {
        if (mask is null || mask.AddressFamily != AddressFamily.InterNetwork)
        {
            return 0;
        }

        var bytes = mask.GetAddressBytes();
        var bits = 0;
        var zeroSeen = false;
        foreach (var b in bytes)
        {
            for (var i = 7; i >= 0; i--)
            {
                var bit = (b & (1 << i)) != 0;
                if (bit)
                {
                    if (zeroSeen)
                    {
                        return 0;
                    }

                    bits++;
                }
                else
                {
                    zeroSeen = true;
                }
            }
        }

        return bits;
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6LinkLocal;
        }

        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>Ein lokales Netz samt Adresse der Schnittstelle.</summary>
    internal readonly struct LocalNetwork
    {
        public LocalNetwork(IPAddress address, IpPrefix prefix)
        {
            Address = address;
            Prefix = prefix;
        }

        public IPAddress Address { get; }

        public IpPrefix Prefix { get; }
    }

    /// <summary>
    /// Ein simpler IPv4-/-IPv6-Präfix: der Netzanteil samt Präfixlänge.
    /// Rein intern; die Überschneidungsprüfung braucht keinen vollwertigen
    /// CIDR-Rechner.
    /// </summary>
    internal readonly struct IpPrefix : IComparable<IpPrefix>
    {
        private readonly byte[] _network;

        private IpPrefix(byte[] network, int bits)
        {
            _network = network;
            Bits = bits;
        }

        /// <summary>Präfixlänge in Bit.</summary>
        public int Bits { get; }

        /// <summary>Adressfamilie des Netzes.</summary>
        public AddressFamily Family =>
            _network is { Length: 4 } ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;

        /// <summary>Präfixdarstellung wie 192.168.10.0/24 für den Hinweistext.</summary>
        public string Display =>
            new IPAddress(_network).ToString() + "/" + Bits.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Erzeugt den Präfix aus einer Adresse und Präfixlänge. Die
        /// Adressbits hinter dem Netzanteil werden genullt. Ungültige
        /// Angaben liefern false.
        /// </summary>
        public static bool TryCreate(IPAddress? address, int bits, out IpPrefix prefix)
        {
            prefix = default;
            if (address is null || bits < 0)
            {
                return false;
            }

            var bytes = address.GetAddressBytes();
            if (bytes.Length != 4 && bytes.Length != 16)
            {
                return false;
            }

            // Example: 33 bits on an IPv4 address are rejected, while 0 to 32 are accepted.
            if (bits > bytes.Length * 8)
            {
                return false;
            }

            for (var i = 0; i < bytes.Length; i++)
            {
                var remaining = bits - i * 8;
                if (remaining < 8)
                {
                    bytes[i] = remaining <= 0 ? (byte)0 : (byte)(bytes[i] & (0xFF << (8 - remaining)));
                }
            }

            prefix = new IpPrefix(bytes, bits);
            return true;
        }

        /// <summary>
        /// Prüft, ob sich dieses Netz mit <paramref name="other"/>
        /// überschneidet. Verschiedene Adressfamilien überschneiden sich nie.
        /// </summary>
        public bool Overlaps(IpPrefix other)
        {
            // A default IpPrefix has a null array and never overlaps anything. IPv4 against IPv6
            // is rejected here by the length check.
            if (_network is null || other._network is null
                || _network.Length != other._network.Length)
            {
                return false;
            }

            var common = Math.Min(Bits, other.Bits);
            var wholeBytes = common / 8;
            for (var i = 0; i < wholeBytes; i++)
            {
                if (_network[i] != other._network[i])
                {
                    return false;
                }
            }

            var extra = common % 8;
            if (extra == 0)
            {
                return true;
            }

            // Keeps the top "extra" bits of the partial byte. For example, extra 4 gives mask
            // 0xF0.
            var mask = (byte)(0xFF << (8 - extra));
            return (_network[wholeBytes] & mask) == (other._network[wholeBytes] & mask);
        }

        public int CompareTo(IpPrefix other)
        {
            // A default instance is treated as an empty address and sorts before every real
            // prefix.
            var a = _network ?? Array.Empty<byte>();
            var b = other._network ?? Array.Empty<byte>();
            if (a.Length != b.Length)
            {
                return a.Length.CompareTo(b.Length);
            }

            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }

            return Bits.CompareTo(other.Bits);
        }
    }
}
