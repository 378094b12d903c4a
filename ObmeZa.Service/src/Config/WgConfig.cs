/*
 * Models a WireGuard configuration in the wg-quick text format. It parses, validates, normalises,
 * re-serialises, analyses routing for and copies that configuration. Parse reads the text line by
 * line, tracks the current section, and hands each key to ParseInterfaceKey or ParsePeerKey, whose
 * value parsers throw VpnException.InvalidConfig on bad input. Harmless oddities such as unknown
 * sections and keys, script keys or numeric tables are skipped and recorded in Diagnostics
 * instead. With the "(unverändert)" placeholder allowed, a parsed instance can hold placeholder
 * keys, which AdoptKeysFrom then fills from a previously stored config. ToWgQuick writes the
 * canonical values back out, and the RoutesAll properties derive full-tunnel status from the
 * peers' AllowedIPs.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObmeZa.Shared;

namespace ObmeZa.Service.Config;

/// <summary>
/// Ein WireGuard-Konfigurationsmodell. <see cref="Parse"/> erlaubt das wg-quick-Format mit
/// mehreren <c>[Peer]</c>-Abschnitten und mehreren Werten je Schlüssel. Die Skript-Schlüssel
/// <c>PreUp/PostUp/PreDown/PostDown</c> werden bewusst nicht ausgeführt, sondern ersatzlos entfernt
/// und als Hinweis gemeldet – der Root-Dienst führt fremde Skripte nicht aus.
/// </summary>
public sealed class WgConfig
{
    /// <summary>
    /// Decoded key size that ParseKey requires; a 44-character Base64 text with one '=' of padding
    /// decodes to exactly these 32 bytes.
    /// </summary>
    private const int KeyLength = 32; // 32 Byte (Curve25519), Base64-kodiert

    /// <summary>
    /// Ergänzt eine Diagnose nur dann, wenn dieselbe Meldung noch nicht vorhanden ist.
    /// </summary>
    private void AddDiagnostic(string message)
    {
        // Ordinal comparison, so the same message from many lines, for example ten unknown keys of
        // the same name, shows up only once.
        if (!Diagnostics.Contains(message, StringComparer.Ordinal))
            Diagnostics.Add(message);
    }

    /// <summary>Skript-Schlüssel, deren Entfernung nur einmal gemeldet wird.</summary>
    private static readonly string[] ScriptKeys =
        ["PreUp", "PostUp", "PreDown", "PostDown"];

    /// <summary>
    /// <c>true</c>, wenn der private Schlüssel oder ein Schlüssel einer Gegenstelle den Platzhalter
    /// für einen unveränderten Schlüssel enthält.
    /// </summary>
    public bool HasKeepExistingKeys =>
        IsKeepExistingKey(Interface.PrivateKey)
        || Peers.Any(p => IsKeepExistingKey(p.PublicKey) || IsKeepExistingKey(p.PresharedKey));

    /// <summary>
    /// Kennzeichnung für einen unveränderten, vom Dienst nachgeschlagenen Schlüssel.
    /// </summary>
    public static bool IsKeepExistingKey(string? value) =>
        value != null
        && string.Equals(value.Trim(), "(unverändert)",
            StringComparison.Ordinal);

    private const int MaxDiagnosticKeyLength = 24;

    /// <summary>
    /// Gekürzte, bereinigte Darstellung des Beginns eines unzulässigen Abschnitts- oder
    /// Schlüsselnamens.
    /// </summary>
    private static string DescribeKey(string raw)
    {
        // Builds at most MaxDiagnosticKeyLength characters, so a very long or hostile name cannot
        // bloat a diagnostic message.
        var sb = new StringBuilder(MaxDiagnosticKeyLength);
        foreach (char c in raw)
        {
            if (sb.Length >= MaxDiagnosticKeyLength)
                break;
            // Only ASCII letters, digits and the characters [ ] _ - are kept; everything else is
            // silently dropped, so "[Peer Extra]" becomes "[PeerExtra]".
            if ((c >= 'a' && c <= 'z')
                || (c >= 'A' && c <= 'Z')
                || (c >= '0' && c <= '9')
                || c == '[' || c == ']' || c == '_' || c == '-')
            {
                sb.Append(c);
            }
        }

        // When no allowed character survives, for example for a name made only of symbols or
        // non-ASCII letters, a fixed fallback text is used so the message never quotes an empty
        // name.
        return sb.Length > 0 ? sb.ToString() : "(unlesbar)";
    }

    /// <summary>
    /// None is the state before the first header and Unknown the state after an unrecognised
    /// header; in both, key lines fall through to the default branch of Parse and are only
    /// reported.
    /// </summary>
    private enum Section
    {
        None,
        Interface,
        Peer,
        Unknown
    }

    /// <summary>
    /// Several [Interface] headers in one file all write into this one object, so their keys merge
    /// rather than creating separate interfaces.
    /// </summary>
    public WgInterface Interface { get; set; } = new();

    public List<WgPeer> Peers { get; } = [];

    /// <summary>
    /// <c>PreUp/PostUp/PreDown/PostDown</c>-Schlüssel, die entfernt wurden. Der Root-Dienst
    /// führt fremde Skripte bewusst nicht aus.
    /// </summary>
    public List<string> DroppedScriptKeys { get; } = [];

    /// <summary>
    /// Menschenlesbare, nicht geheime Hinweise aus der zuletzt geparsten Datei, z. B. eine
    /// verworfene Skript-Anweisung.
    /// </summary>
    public List<string> Diagnostics { get; } = [];

    /// <summary>
    /// Erlaubt beim Parsen den Platzhalter <c>(unverändert)</c> anstelle eines Schlüssels.
    /// </summary>
    private bool AllowKeepExistingKeys { get; init; }

    /// <summary>
    /// Ersetzt Platzhalter für unveränderte Schlüssel durch die Schlüssel aus
    /// <paramref name="existing"/>.
    /// </summary>
    public void AdoptKeysFrom(WgConfig existing)
    {
        ArgumentNullException.ThrowIfNull(existing);

        // Only the placeholder triggers adoption; a real key in this config always wins over the
        // stored one, and a stored placeholder is rejected so one can never be copied in.
        if (IsKeepExistingKey(Interface.PrivateKey))
        {
            if (string.IsNullOrWhiteSpace(existing.Interface.PrivateKey)
                || IsKeepExistingKey(existing.Interface.PrivateKey))
            {
                throw VpnException.InvalidConfig(
                    "Für diese Verbindung ist kein privater Schlüssel gespeichert, der übernommen werden könnte. "
                    + "Bitte tragen Sie ihn bei „PrivateKey“ ein.");
            }

            Interface.PrivateKey = existing.Interface.PrivateKey;
        }

        for (int i = 0; i < Peers.Count; i++)
        {
            WgPeer peer = Peers[i];
            // Peers are matched to stored peers by position only, so reordering [Peer] sections
            // between saves makes a placeholder adopt the public key of a different peer; a peer
            // beyond the stored count gets null and causes an error.
            WgPeer? current = i < existing.Peers.Count ? existing.Peers[i] : null;

            if (IsKeepExistingKey(peer.PublicKey))
            {
                if (current == null || string.IsNullOrWhiteSpace(current.PublicKey))
                {
                    throw VpnException.InvalidConfig(
                        $"Für die {i + 1}. Gegenstelle ist kein öffentlicher Schlüssel gespeichert, "
                        + "der übernommen werden könnte. Bitte tragen Sie ihn bei „PublicKey“ ein.");
                }

                peer.PublicKey = current.PublicKey;
            }

            if (IsKeepExistingKey(peer.PresharedKey))
            {
                // By this point a placeholder public key has already been replaced, so the
                // preshared key is looked up by that public key first and falls back to the peer
                // at the same position if no stored peer has it.
                WgPeer? match = existing.Peers.FirstOrDefault(
                    p => string.Equals(p.PublicKey, peer.PublicKey, StringComparison.Ordinal)) ?? current;
                if (match == null || string.IsNullOrWhiteSpace(match.PresharedKey)
                    || IsKeepExistingKey(match.PresharedKey))
                {
                    throw VpnException.InvalidConfig(
                        $"Für die {i + 1}. Gegenstelle ist kein gemeinsamer Zusatzschlüssel gespeichert, "
                        + "der übernommen werden könnte. Bitte tragen Sie ihn bei „PresharedKey“ ein oder entfernen Sie die Zeile.");
                }

                peer.PresharedKey = match.PresharedKey;
            }
        }
    }

    /// <summary>Liest eine WireGuard-Konfiguration im wg-quick-Format.</summary>
    public static WgConfig Parse(string text, bool allowKeepExistingKeys = false)
    {
        // Null, empty and whitespace-only text all end up here, so callers receive the same
        // InvalidConfig error in each case.
        if (string.IsNullOrWhiteSpace(text))
            throw VpnException.InvalidConfig("Die Konfigurationsdatei ist leer.");

        var config = new WgConfig { AllowKeepExistingKeys = allowKeepExistingKeys };
        var section = Section.None;
        var hasInterface = false;
        WgPeer? currentPeer = null;

        // BOM entfernen, alle Zeilenende-Arten behandeln, dann zeilenweise lesen
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');

        // Each line was first normalised to '\n' endings (CRLF and lone CR) and stripped of a
        // leading byte-order mark, so every platform's line breaks split the text the same way.
        foreach (string raw in normalized.Split('\n'))
        {
            string line = raw;

            // Everything from the first '#' onward is treated as a comment, including a '#' inside
            // a value.
            int hash = line.IndexOf('#');
            if (hash >= 0)
                line = line[..hash];

            line = line.Trim();
            if (line.Length == 0)
                continue;

            // A header line is recognised after trimming, so "  [Peer]  # note" still counts,
            // while "[ Peer ]" with inner spaces does not match and becomes an unknown section.
            if (line[0] == '[')
            {
                // Any header closes the previous peer, which is why a [Peer] block is stored only
                // once the next header or the end of the text is reached.
                if (currentPeer != null)
                {
                    config.Peers.Add(currentPeer);
                    currentPeer = null;
                }

                // Lower-casing makes "[INTERFACE]" and "[interface]" equivalent; the key names
                // below are matched in lower case for the same reason.
                string name = line.ToLowerInvariant();
                if (name == "[interface]")
                {
                    section = Section.Interface;
                    hasInterface = true;
                }
                else if (name == "[peer]")
                {
                    section = Section.Peer;
                    currentPeer = new WgPeer();
                }
                else
                {
                    // Unbekannte Abschnitte werden ignoriert, damit erweiterte
                    // Konfigurationen nicht scheitern.
                    section = Section.Unknown;
                    config.AddDiagnostic($"Der unbekannte Abschnitt „{DescribeKey(line)}“ und sein Inhalt wurden ignoriert.");
                }

                continue;
            }

            // A line without '=' or starting with '=' (equals is 0) cannot be split into key and
            // value and is skipped.
            int equals = line.IndexOf('=');
            if (equals <= 0)
            {
                // Kein „Schlüssel = Wert“ – z. B. eine fremde Zeile; wird übersprungen.
                config.AddDiagnostic("Eine Zeile ohne „Schlüssel = Wert“ wurde übersprungen.");
                continue;
            }

            // The text is split at the first '=' only, so Base64 padding survives: "PublicKey =
            // abc=" gives key "publickey" and value "abc=".
            string key = line[..equals].Trim().ToLowerInvariant();
            string value = line[(equals + 1)..].Trim();
            if (key.Length == 0 || value.Length == 0)
            {
                config.AddDiagnostic("Ein Eintrag ohne Wert wurde übersprungen.");
                continue;
            }

            // Skript-Schlüssel werden in jedem Abschnitt entfernt und nie ausgeführt.
            string? scriptKey = ScriptKeys.FirstOrDefault(
                s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase));
            // Script keys are checked before the section switch, so they are dropped even in
            // unknown sections or before any header; the name recorded is the canonical spelling
            // from ScriptKeys, not the file's casing.
            if (scriptKey != null)
            {
                if (!config.DroppedScriptKeys.Contains(scriptKey, StringComparer.OrdinalIgnoreCase))
                    config.DroppedScriptKeys.Add(scriptKey);
                config.AddDiagnostic($"Die Skript-Anweisung „{scriptKey}“ wurde aus Sicherheitsgründen entfernt.");
                continue;
            }

            // A recognised key is only parsed inside a recognised section; otherwise it lands in
            // the default branch.
            switch (section)
            {
                case Section.Interface:
                    ParseInterfaceKey(config, key, value);
                    break;
                case Section.Peer when currentPeer != null:
                    ParsePeerKey(config, currentPeer, key, value);
                    break;
                default:
                    // Ein unbekannter Schlüssel (innerhalb eines unbekannten Abschnitts oder vor
                    // dem ersten Abschnitt) wird übersprungen.
                    config.AddDiagnostic($"Der Eintrag „{DescribeKey(key)}“ steht außerhalb eines bekannten Abschnitts und wurde ignoriert.");
                    break;
            }
        }

        // The last [Peer] has no following header to flush it, so it is added here.
        if (currentPeer != null)
            config.Peers.Add(currentPeer);

        // Structural checks run only after the whole file has been read, so key order within the
        // file does not matter.
        if (!hasInterface)
            throw VpnException.InvalidConfig("Die Konfiguration enthält keinen [Interface]-Abschnitt.");

        // When placeholders are allowed, a PrivateKey of "(unverändert)" passes this check;
        // AdoptKeysFrom has to replace it later.
        if (string.IsNullOrEmpty(config.Interface.PrivateKey))
            throw VpnException.InvalidConfig("Die Konfiguration enthält keinen gültigen PrivateKey im [Interface]-Abschnitt.");

        foreach (WgPeer peer in config.Peers)
        {
            if (string.IsNullOrEmpty(peer.PublicKey))
                throw VpnException.InvalidConfig("Jeder [Peer]-Abschnitt muss einen PublicKey enthalten.");
        }

        return config;
    }

    /// <summary>
    /// Scalar keys such as PrivateKey, ListenPort and MTU are overwritten, so a repeated line means
    /// the last value wins, while Address and DNS accumulate across repeated lines without
    /// duplicates.
    /// </summary>
    private static void ParseInterfaceKey(WgConfig config, string key, string value)
    {
        WgInterface i = config.Interface;

        switch (key)
        {
            case "privatekey":
                i.PrivateKey = ParseKey(config, value, "PrivateKey");
                break;
            case "listenport":
                i.ListenPort = ParsePort(value, "ListenPort");
                break;
            case "mtu":
                i.Mtu = ParseMtu(value);
                break;
            case "address":
                foreach (string a in SplitList(value))
                    AddDistinct(i.Addresses, ParsePrefix(a, "Address"));
                break;
            case "dns":
                foreach (string entry in SplitList(value))
                {
                    // IP-Adressen werden als DNS-Server übernommen, alles andere als Suchdomäne.
                    if (LooksLikeIpAddress(entry))
                    {
                        AddDistinct(i.Dns, ParseIpAddress(entry, "DNS").ToString());
                    }
                    else
                    {
                        AddDistinct(i.SearchDomains, ParseSearchDomain(entry));
                    }
                }

                break;
            case "table":
                // Only Table is stored as a flag; "off" disables routing, and RoutesAllTraffic
                // then reports false regardless of AllowedIPs.
                i.TableOff = ParseTableOff(config, value);
                break;
            default:
                // Unbekannte Schlüssel werden ignoriert und gemeldet.
                config.AddDiagnostic($"Der im Abschnitt [Interface] unbekannte Eintrag „{DescribeKey(key)}“ wurde ignoriert.");
                break;
        }
    }

    /// <summary>
    /// Each call fills the peer that the most recent [Peer] header created, so keys never leak
    /// between peers.
    /// </summary>
    private static void ParsePeerKey(WgConfig config, WgPeer peer, string key, string value)
    {
        switch (key)
        {
            case "publickey":
                peer.PublicKey = ParseKey(config, value, "PublicKey");
                break;
            case "presharedkey":
                peer.PresharedKey = ParseKey(config, value, "PresharedKey");
                break;
            case "allowedips":
                foreach (string a in SplitList(value))
                    AddDistinct(peer.AllowedIps, ParsePrefix(a, "AllowedIPs"));
                break;
            case "endpoint":
                // The endpoint is stored in normalised form (port without leading zeros), which
                // ToWgQuick writes back unchanged.
                peer.Endpoint = ParseEndpoint(value);
                break;
            case "persistentkeepalive":
                peer.PersistentKeepalive = ParseKeepalive(value);
                break;
            default:
                config.AddDiagnostic($"Der im Abschnitt [Peer] unbekannte Eintrag „{DescribeKey(key)}“ wurde ignoriert.");
                break;
        }
    }

    /// <summary>
    /// Serialisiert die Konfiguration im wg-quick-Format (mehrere <c>[Peer]</c>-Abschnitte,
    /// eine Zeile je Schlüssel mit den Werten als Liste). Gibt nur Verbindungsparameter aus.
    /// </summary>
    public string ToWgQuick()
    {
        // Output always uses '\n' line endings and canonical key names. Optional values that are
        // missing, zero or off are omitted, so a parse-and-serialise round trip drops comments,
        // script keys and unknown entries.
        var sb = new StringBuilder();

        sb.Append("[Interface]\n");
        if (!string.IsNullOrEmpty(Interface.PrivateKey))
            sb.Append("PrivateKey = ").Append(Interface.PrivateKey).Append('\n');
        if (Interface.ListenPort is > 0)
            sb.Append("ListenPort = ").Append(Interface.ListenPort.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (Interface.Addresses.Count > 0)
            sb.Append("Address = ").Append(string.Join(", ", Interface.Addresses)).Append('\n');
        // DNS servers and search domains are written back into one DNS line, servers first, which
        // Parse can split again using the same address test.
        if (Interface.Dns.Count + Interface.SearchDomains.Count > 0)
            sb.Append("DNS = ").Append(string.Join(", ", Interface.Dns.Concat(Interface.SearchDomains))).Append('\n');
        if (Interface.Mtu is > 0)
            sb.Append("MTU = ").Append(Interface.Mtu.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        if (Interface.TableOff)
            sb.Append("Table = off\n");

        // Each peer gets its own block preceded by a blank line; PublicKey is written
        // unconditionally because Parse guarantees that every peer has one.
        foreach (WgPeer peer in Peers)
        {
            sb.Append("\n[Peer]\n");
            sb.Append("PublicKey = ").Append(peer.PublicKey).Append('\n');
            if (!string.IsNullOrEmpty(peer.PresharedKey))
                sb.Append("PresharedKey = ").Append(peer.PresharedKey).Append('\n');
            if (peer.AllowedIps.Count > 0)
                sb.Append("AllowedIPs = ").Append(string.Join(", ", peer.AllowedIps)).Append('\n');
            if (!string.IsNullOrEmpty(peer.Endpoint))
                sb.Append("Endpoint = ").Append(peer.Endpoint).Append('\n');
            if (peer.PersistentKeepalive is > 0)
                sb.Append("PersistentKeepalive = ").Append(peer.PersistentKeepalive.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// <c>true</c>, wenn nicht der gesamte Datenverkehr durch den Tunnel geleitet wird.
    /// </summary>
    public bool IsSplitTunnel => !RoutesAllTraffic;

    /// <summary>
    /// <c>true</c>, wenn <c>Table</c> nicht <c>off</c> ist und die <c>AllowedIPs</c> sowohl
    /// IPv4 als auch IPv6 vollständig abdecken.
    /// </summary>
    public bool RoutesAllTraffic => !Interface.TableOff
                                    && RoutesAllIPv4 && RoutesAllIPv6;

    /// <summary>
    /// <c>true</c>, wenn die <c>AllowedIPs</c> die gesamte Adressfamilie abdecken – mit einer
    /// <c>/0</c>-Route oder mit beiden <c>/1</c>-Hälften.
    /// </summary>
    public bool RoutesAllIPv4 => RoutesAllOfFamily(AddressFamily.InterNetwork);

    /// <inheritdoc cref="RoutesAllIPv4"/>
    public bool RoutesAllIPv6 => RoutesAllOfFamily(AddressFamily.InterNetworkV6);

    private bool RoutesAllOfFamily(AddressFamily family)
    {
        bool lower = false, upper = false;
        foreach (WgPeer peer in Peers)
            foreach (string cidr in peer.AllowedIps)
            {
                // Ungültige Einträge und Einträge der anderen Adressfamilie zählen nicht.
                if (!TryParsePrefix(cidr, out IPAddress? address, out int bits)
                    || address.AddressFamily != family)
                {
                    continue;
                }
                if (bits == 0)
                    return true;
                if (bits == 1)
                {
                    if ((address.GetAddressBytes()[0] & 0b1000_0000) != 0)
                        upper = true;
                    else
                        lower = true;
                }
            }

        return lower && upper;
    }

    /// <summary>
    /// Erzeugt eine vollständig unabhängige Kopie.
    /// </summary>
    public WgConfig Clone()
    {
        // Every list is copied element by element, so changing the copy's addresses or peers does
        // not affect this instance. AllowKeepExistingKeys is left false on the copy, which only
        // matters during Parse.
        var copy = new WgConfig
        {
            Interface = new WgInterface
            {
                PrivateKey = Interface.PrivateKey,
                Mtu = Interface.Mtu,
                ListenPort = Interface.ListenPort,
                TableOff = Interface.TableOff
            }
        };
        copy.Interface.Addresses.AddRange(Interface.Addresses);
        copy.Interface.Dns.AddRange(Interface.Dns);
        copy.Interface.SearchDomains.AddRange(Interface.SearchDomains);
        copy.DroppedScriptKeys.AddRange(DroppedScriptKeys);
        copy.Diagnostics.AddRange(Diagnostics);
        foreach (WgPeer peer in Peers)
        {
            var copyPeer = new WgPeer
            {
                PublicKey = peer.PublicKey,
                PresharedKey = peer.PresharedKey,
                Endpoint = peer.Endpoint,
                PersistentKeepalive = peer.PersistentKeepalive
            };
            copyPeer.AllowedIps.AddRange(peer.AllowedIps);
            copy.Peers.Add(copyPeer);
        }

        return copy;
    }

    // ---------------------------------------------------------------------
    // Hilfsfunktionen

    private static void AddDistinct(List<string> target, string value)
    {
        // Case-insensitive, so "Corp.LAN" and "corp.lan" collapse to whichever appears first.
        if (!target.Contains(value, StringComparer.OrdinalIgnoreCase))
            target.Add(value);
    }

    private static IEnumerable<string> SplitList(string value)
    {
        foreach (string part in value.Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.Length > 0)
                yield return trimmed;
        }
    }

    /// <summary>
    /// Prüft einen Base64-Schlüssel mit 32 Byte und gibt ihn in kanonischer Form zurück. Der
    /// Platzhalter <c>(unverändert)</c> ist nur erlaubt, wenn ihn der Dienst später ersetzt.
    /// </summary>
    private static string ParseKey(WgConfig config, string value, string field)
    {
        // The placeholder is returned in its exact canonical spelling, so whitespace around it in
        // the file does not matter to IsKeepExistingKey later.
        if (IsKeepExistingKey(value))
        {
            if (config.AllowKeepExistingKeys)
                return "(unverändert)";
            throw VpnException.InvalidConfig(
                $"Bei „{field}“ steht der Platzhalter „(unverändert)“. "
                + "Er lässt sich nur beim Ändern einer bereits gespeicherten Verbindung verwenden; "
                + "für eine neue Verbindung tragen Sie bitte den echten Schlüssel ein.");
        }

        // 64 bytes leave room for over-long inputs to decode so the length check can reject them;
        // an input too long even for this buffer makes TryFromBase64String fail.
        Span<byte> buffer = stackalloc byte[64];
        if (!Convert.TryFromBase64String(value, buffer, out int written) || written != KeyLength)
            throw VpnException.InvalidConfig($"Der Wert von „{field}“ ist kein gültiger WireGuard-Schlüssel (32 Byte Base64).");

        // Kanonische Base64-Form übernehmen.
        return Convert.ToBase64String(buffer[..KeyLength]);
    }

    /// <summary>
    /// Prüft eine Adresse bzw. ein Netz im CIDR-Format (z. B. <c>10.0.0.1/24</c> oder
    /// <c>fd00::1/64</c>); die Bitzahl ist optional.
    /// </summary>
    private static string ParsePrefix(string value, string field)
    {
        if (!TryParsePrefix(value, out IPAddress? address, out int bits))
            throw VpnException.InvalidConfig($"„{value}“ ist bei „{field}“ keine gültige IP-Adresse bzw. kein gültiges Netz.");
        return address.ToString() + "/" + bits.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prüft, ob <paramref name="value"/> eine gültige IPv4- oder IPv6-Adresse mit optionaler
    /// Bitanzahl ist.
    /// </summary>
    public static bool TryParseCidr(string? value, out IPAddress address, out int bits)
    {
        // Public entry point for callers outside the parser; it trims first, and on failure leaves
        // IPAddress.None and 0 in the out values.
        address = IPAddress.None;
        bits = 0;
        return !string.IsNullOrWhiteSpace(value) && TryParsePrefix(value.Trim(), out address, out bits);
    }

    /// <summary>
    /// Zerlegt eine Adresse mit optionaler Bitanzahl; ohne Bitanzahl gilt die volle Länge der
    /// Adressfamilie.
    /// </summary>
    private static bool TryParsePrefix(string value, out IPAddress address, out int bits)
    {
        address = IPAddress.None;
        bits = 0;

        int slash = value.IndexOf('/');
        string ipText = slash < 0 ? value : value[..slash];
        if (!TryParseIpAddress(ipText, out IPAddress? parsedAddress))
            return false;

        int maxBits = parsedAddress.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;

        if (slash < 0)
        {
            // Keine Bitanzahl angegeben: eine einzelne Adresse ist gemeint.
            address = parsedAddress;
            bits = maxBits;
            return true;
        }

        string bitsText = value[(slash + 1)..];
        if (!int.TryParse(bitsText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedBits))
            return false;

        if (parsedBits < 0 || parsedBits > maxBits)
            return false;

        address = parsedAddress;
        bits = parsedBits;
        return true;
    }

    /// <summary>
    /// A colon sends the text to the IPv6 path and everything else to the strict IPv4 parser, so
    /// IPAddress.TryParse never sees IPv4 text.
    /// </summary>
    private static bool TryParseIpAddress(string text, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrEmpty(text))
            return false;

        // IPv6-Adressen mit Zonenangabe (%) werden abgelehnt; IPv4 wird streng geprüft.
        if (text.Contains(':'))
        {
            if (text.Contains('%'))
                return false;

            if (!IPAddress.TryParse(text, out IPAddress? parsed)
                || parsed.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            address = parsed;
            return true;
        }

        // The hand-written parser means shorthand forms such as "10.1" or a bare number are
        // rejected instead of being turned into some other address.
        return TryParseIPv4Strict(text, out address);
    }

    /// <summary>
    /// Strikter IPv4-Parser: vier Dezimalgruppen zu je 0–255 ohne führende Nullen.
    /// </summary>
    private static bool TryParseIPv4Strict(string text, out IPAddress address)
    {
        address = IPAddress.None;
        Span<byte> octets = stackalloc byte[4];
        int index = 0;
        int start = 0;
        // Runs one step past the end so the last group, which has no trailing dot, is also
        // processed.
        for (int i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '.')
            {
                ReadOnlySpan<char> part = text.AsSpan(start, i - start);
                start = i + 1;
                // A fifth group, an empty group as in "1..2.3", or more than three digits fail
                // here; three digits at most also keep the value below 1000, so it cannot
                // overflow.
                if (index == 4 || part.Length == 0 || part.Length > 3)
                    return false;
                if (part.Length > 1 && part[0] == '0')
                    return false; // führende Nullen sind uneindeutig
                int value = 0;
                foreach (char c in part)
                {
                    if (c is < '0' or > '9')
                        return false;
                    value = value * 10 + (c - '0');
                }
                if (value > 0xFF)
                    return false;
                octets[index++] = (byte)value;
            }
        }

        // Exactly four groups are required, so "1.2.3" fails here.
        if (index != 4)
            return false;

        address = new IPAddress(octets);
        return true;
    }

    /// <summary>
    /// Entscheidet, ob ein DNS-Eintrag als IP-Adresse oder als Suchdomäne behandelt wird.
    /// </summary>
    private static bool LooksLikeIpAddress(string entry) =>
        entry.Contains(':') || entry.All(ch => ch is >= '0' and <= '9' or '.');

    private static IPAddress ParseIpAddress(string value, string field)
    {
        if (!TryParseIpAddress(value, out IPAddress? address))
            throw VpnException.InvalidConfig(
                $"„{value}“ ist bei „{field}“ keine gültige IP-Adresse. "
                + "Erwartet werden vier Dezimalgruppen ohne führende Nullen (z. B. 10.1.1.1) bzw. eine IPv6-Adresse.");
        return address;
    }

    /// <summary>
    /// Prüft eine Suchdomäne: ohne Leerzeichen, Schrägstriche und umgekehrte Schrägstriche.
    /// </summary>
    private static string ParseSearchDomain(string value)
    {
        // Only whitespace and slashes are rejected; no further host-name syntax is enforced.
        if (value.Any(char.IsWhiteSpace) || value.Contains('/') || value.Contains('\\'))
            throw VpnException.InvalidConfig($"„{value}“ ist bei „DNS“ keine gültige Suchdomäne.");
        return value;
    }

    private static bool ParseTableOff(WgConfig config, string value)
    {
        // All three named values are matched case-insensitively; numeric table IDs are recorded as
        // diagnostics rather than errors, so existing configs still load.
        if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            return true;

        // „auto“ und „main“ entsprechen dem normalen Routing.
        if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "main", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            // Tabellennummern gibt es unter Windows nicht; sie werden ignoriert und gemeldet.
            config.AddDiagnostic("Der Eintrag „Table“ mit einer Tabellennummer wird unter Windows nicht unterstützt und wurde ignoriert.");
            return false;
        }

        throw VpnException.InvalidConfig("Der Eintrag „Table“ erlaubt nur die Werte „off“, „auto“ oder „main“.");
    }

    private static int ParsePort(string value, string field)
    {
        // Port 0 is accepted here; ToWgQuick only writes ListenPort when it is greater than zero,
        // so it is dropped on output.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
            throw VpnException.InvalidConfig($"„{value}“ ist bei „{field}“ keine gültige Portnummer.");
        return port;
    }

    /// <summary>Erlaubt sind 576 bis 65535 Byte.</summary>
    private static int ParseMtu(string value)
    {
        // 576 to 65535 inclusive; "1280" passes, while "500" or "+1400" throws.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int mtu) || mtu < 576 || mtu > 65535)
            throw VpnException.InvalidConfig($"„{value}“ ist keine gültige MTU (erlaubt sind 576 bis 65535).");
        return mtu;
    }

    private static int? ParseKeepalive(string value)
    {
        // "off" and "0" both become null, so they are stored alike and omitted by ToWgQuick.
        if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds) || seconds > 65535)
            throw VpnException.InvalidConfig($"„{value}“ ist kein gültiger Wert für PersistentKeepalive.");
        // 0 bedeutet „ausgeschaltet“
        return seconds == 0 ? null : seconds;
    }

    /// <summary>
    /// Prüft einen Endpunkt der Form <c>Host:Port</c> oder <c>[IPv6-Adresse]:Port</c>.
    /// </summary>
    private static string ParseEndpoint(string value)
    {
        // The last colon separates the port, which lets "[2001:db8::1]:51820" split correctly. A
        // value like ":51820" (colon at position 0) or "host:" fails the check.
        int colon = value.LastIndexOf(':');
        if (colon <= 0 || colon == value.Length - 1)
            throw VpnException.InvalidConfig($"Beim Endpunkt „{value}“ fehlt die Portangabe.");

        string host = value[..colon];
        string portText = value[(colon + 1)..];

        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port == 0 || port > 65535)
        {
            throw VpnException.InvalidConfig($"Der Endpunkt „{value}“ enthält keine gültige Portnummer.");
        }

        // In eckigen Klammern muss eine IPv6-Adresse stehen.
        if (host.Length > 1 && host[0] == '[' && host[^1] == ']')
        {
            string addressText = host[1..^1];
            if (!IPAddress.TryParse(addressText, out IPAddress? address)
                || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw VpnException.InvalidConfig($"In eckigen Klammern muss beim Endpunkt „{value}“ eine IPv6-Adresse stehen.");
            }
            // The address text is returned exactly as written inside the brackets; only the port
            // is normalised.
            return "[" + addressText + "]:" + port.ToString(CultureInfo.InvariantCulture);
        }

        // Without brackets, text such as "2001:db8::1:51820" cannot be split reliably, so any
        // remaining colon in the host is rejected.
        if (host.Contains(':'))
        {
            // Eine IPv6-Adresse ohne eckige Klammern ist vom Port nicht eindeutig zu trennen.
            throw VpnException.InvalidConfig(
                $"IPv6-Endpunkte müssen in eckigen Klammern stehen, z. B. [2001:db8::1]:51820 (gefunden: „{value}“).");
        }

        // Host names are only checked for being non-empty and free of whitespace; they are not
        // resolved here.
        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
            throw VpnException.InvalidConfig($"Der Endpunkt „{value}“ enthält keinen gültigen Hostnamen.");

        // The port is re-formatted, so "vpn.example:051820" becomes "vpn.example:51820".
        return host + ":" + port.ToString(CultureInfo.InvariantCulture);
    }
}
