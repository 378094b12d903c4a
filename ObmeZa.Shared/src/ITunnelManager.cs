using System;
using ObmeZa.Shared;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeZa.Service;

/// <summary>
/// Kernoperationen der Tunnelverwaltung: Tunnel anlegen, ändern, löschen, verbinden und
/// trennen sowie Status, Zähler und Protokoll abfragen.
/// </summary>
public interface ITunnelManager
{
    /// <summary>Alle verwalteten Tunnel.</summary>
    Task<IReadOnlyList<TunnelSummary>> ListAsync(CancellationToken ct);

    /// <summary>Details eines Tunnels.</summary>
    Task<TunnelDetail> GetAsync(string name, CancellationToken ct);

    /// <summary>
    /// Legt einen Tunnel aus einer Konfiguration im wg-quick-Format an.
    /// </summary>
    /// <param name="configText">Die Konfiguration im wg-quick-Format.</param>
    /// <param name="desiredName">Optional gewünschter Tunnelname.</param>
    Task<TunnelSummary> AddAsync(string configText, string? desiredName, CancellationToken ct);

    /// <summary>
    /// Legt einen Tunnel aus einem passwortgeschützten Container an.
    /// </summary>
    Task<TunnelSummary> ImportEncryptedAsync(string containerText, string password,
        string? desiredName, CancellationToken ct);

    /// <summary>
    /// Ersetzt die Konfiguration eines bestehenden Tunnels.
    /// </summary>
    Task<TunnelSummary> UpdateAsync(string name, string configText, CancellationToken ct);

    /// <summary>Löscht einen Tunnel.</summary>
    Task DeleteAsync(string name, CancellationToken ct);

    /// <summary>
    /// Verbindet einen Tunnel.
    /// </summary>
    /// <param name="fullTunnelIpv4">Den gesamten IPv4-Verkehr durch den Tunnel leiten.</param>
    /// <param name="fullTunnelIpv6">Den gesamten IPv6-Verkehr durch den Tunnel leiten.</param>
    /// <param name="totpCode">Optionaler Einmalcode.</param>
    Task ConnectAsync(string name, bool fullTunnelIpv4, bool fullTunnelIpv6,
        bool lockdown, string? totpCode, CancellationToken ct);

    /// <summary>Trennt einen Tunnel.</summary>
    Task DisconnectAsync(string name, CancellationToken ct);

    /// <summary>Beginnt die Einrichtung von Einmalcodes für einen Tunnel.</summary>
    Task<TotpSetupResponse> BeginTotpSetupAsync(string name, CancellationToken ct);

    /// <summary>Bestätigt die Einrichtung von Einmalcodes mit einem Code.</summary>
    Task ConfirmTotpSetupAsync(string name, string code, string setupId,
        CancellationToken ct);

    /// <summary>Schaltet Einmalcodes für einen Tunnel ab.</summary>
    Task DisableTotpAsync(string name, string code, CancellationToken ct);

    /// <summary>Status eines Tunnels.</summary>
    Task<TunnelStatus> GetStatusAsync(string name, CancellationToken ct);

    /// <summary>Tunnelzähler und letzter Handshake.</summary>
    Task<TunnelStats> GetStatsAsync(string name, CancellationToken ct);

    /// <summary>Protokolleinträge ab einer optionalen Position.</summary>
    Task<LogResponse> GetLogAsync(string name, uint? cursor, CancellationToken ct);

    /// <summary>Ändert die angegebenen Tunneloptionen; <c>null</c> lässt eine Option unverändert.</summary>
    Task SetOptionsAsync(string name, bool? fullTunnelIpv4, bool? fullTunnelIpv6, bool? lockdown,
        bool? autoConnect, CancellationToken ct);

    /// <summary>Der Verbindungszustand eines Tunnels hat sich geändert.</summary>
    event EventHandler<TunnelStateChangedEvent>? StateChanged;

    /// <summary>Die Liste der Tunnel hat sich geändert.</summary>
    event EventHandler? TunnelsChanged;
}
