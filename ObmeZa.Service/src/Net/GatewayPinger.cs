using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using ObmeZa.Service.Config;

using Microsoft.Extensions.Logging;

namespace ObmeZa.Service.Net;

// ICMP-Echo zum VPN-Gateway: die Laufzeit wird als "Ping" angezeigt. Die Zieladresse steht
// nicht in der WireGuard-Konfiguration, darum wird sie aus den Adressen der Schnittstelle
// abgeleitet.
public sealed class GatewayPinger : IDisposable {
	// Zeitueberschreitung einer Messung. Bewusst kurz: ein sehr langsames VPN soll die Anzeige
	// nicht blockieren.
	private const int TimeoutMilliseconds = 1_500;

	// Kleinste Netzgroesse (Praefix) eines AllowedIPs-Eintrags, fuer die noch ein Gateway nach
	// dem Netz+1-Schema angenommen wird.
	private const int MinimumUsablePrefix = 8;

	private readonly ILogger<GatewayPinger> _logger;
	/// <summary>
	/// Dispose may run on another thread than MeasureAsync, so the flag is read without caching.
	/// </summary>
	private volatile bool _disposed;

	public GatewayPinger( ILogger<GatewayPinger> logger ) {
		_logger = logger;
	}

	// Misst die Laufzeit zum Gateway des Tunnels in Millisekunden. null, wenn keine Antwort kam,
	// kein Ziel bestimmt werden konnte oder der Dienst gerade beendet wird - die Laufzeit ist nur
	// ein Hinweis und darf nie einen Fehler oder einen haengenden Dienst erzeugen.
	public async Task<int?> MeasureAsync( string tunnelName, WgConfig? config, string? overrideAddress, CancellationToken ct ) {
		if( _disposed || ct.IsCancellationRequested )
			return null;

		IPAddress? target;
		try {
			target = ResolveTarget( config, overrideAddress );
		} catch( Exception ex ) {	// eine unerwartete Adresse aus der Konfiguration darf die Anzeige nicht stoeren
			_logger.LogDebug( ex, "Für \"{Tunnel}\" konnte kein Ping-Ziel bestimmt werden.", tunnelName );
			return null;
		}

		if( target == null )
			return null;

		try {
			using var ping = new Ping();
			var reply = await ping.SendPingAsync( target, TimeoutMilliseconds ).ConfigureAwait( false );

			if( reply.Status != IPStatus.Success )
				return null;

			long roundTrip = reply.RoundtripTime;

			if( roundTrip < 0 )
				return 0;	// theoretisch moeglich; ein Ping ohne meldbare Zeit gilt dennoch als erreichbar

			// RoundtripTime is a long; values beyond int range are clamped, not wrapped.
			return roundTrip > int.MaxValue ? int.MaxValue : (int)roundTrip;
		} catch( Exception ex ) {	// keine Rechte auf rohen ICMP-Verkehr, Netz weg, gerade beendet
			_logger.LogDebug( ex, "Die Laufzeitmessung für \"{Tunnel}\" ist fehlgeschlagen.", tunnelName );

			return null;
		}
	}

	// Bestimmt die IPv4-Adresse, an die der Echo-Request geht.
	//
	// Reihenfolge:
	// 1. Die Vorgabe aus der Tunnelliste.
	// 2. Netz+1 der IPv4-Adressen der Schnittstelle, sofern das keine eigene Adresse ist.
	// 3. Netz+1 der AllowedIPs-Netze der Gegenstellen mit einem Praefix von mindestens /8.
	//
	// null heisst: kein nutzbares Ziel bekannt.
	internal static IPAddress? ResolveTarget( WgConfig? config, string? overrideAddress ) {
		// An override wins even over a configuration, and its address family is not checked here.
		if( TryParsePrefix( overrideAddress, out var overrideHost, out _ ) )
			return overrideHost;

		if( config == null )
			return null;

		// All own addresses are collected first, so a later interface entry also rules out a
		// candidate derived from an earlier one.
		var ownAddresses = new List<IPAddress>();

		foreach( var entry in config.Interface.Addresses ) {
			if( TryParsePrefix( entry, out var host, out _ ) && host.AddressFamily == AddressFamily.InterNetwork )
				ownAddresses.Add( host );
		}

		// 2. Das eigene Netz der Schnittstelle. Auch fuer ein netzweites AllowedIPs (default) ist
		//    die Schnittstellenadresse die zuverlaessigere Wahl.
		foreach( var entry in config.Interface.Addresses ) {
			if( !TryParsePrefix( entry, out var host, out int bits ) || host.AddressFamily != AddressFamily.InterNetwork )
				continue;

			var gateway = DeriveGateway( host, bits );

			if( gateway != null && !IsOwnAddress( gateway, ownAddresses ) )
				return gateway;
		}

		// 3. Das Netz der Gegenstelle.
		foreach( var peer in config.Peers ) {
			foreach( var entry in peer.AllowedIps ) {
				if( !TryParsePrefix( entry, out var host, out int bits ) || host.AddressFamily != AddressFamily.InterNetwork )
					continue;

				if( bits < MinimumUsablePrefix )
					continue;	// 0.0.0.0/0 sagt nichts ueber das Gateway

				var gateway = DeriveGateway( host, bits );

				if( gateway != null && !IsOwnAddress( gateway, ownAddresses ) )
					return gateway;
			}
		}

		return null;
	}

	// "Netz+1": die erste benutzbare IPv4-Adresse des Netzes - in den hier angetroffenen
	// VPN-Netzen ueblicherweise das Gateway. null: das Ziel liegt nicht sinnvoll in diesem Netz.
	private static IPAddress? DeriveGateway( IPAddress address, int bits ) {
		if( bits <= 0 || bits > 30 )
			return null;	// /31 und /32 haben kein "+1", die Netzadresse ist dort benutzbar

		byte[] raw = address.GetAddressBytes();

		if( raw.Length != 4 )
			return null;

		// GetAddressBytes returns network byte order, so the first byte becomes the most
		// significant.
		uint value = ((uint)raw[0] << 24) | ((uint)raw[1] << 16) | ((uint)raw[2] << 8) | raw[3];
		// C# takes a uint shift count modulo 32, so a shift by 32 would keep every bit set; zero
		// must map to an empty mask instead.
		uint mask = bits == 0 ? 0u : unchecked( (0xFFFFFFFFu << (32 - bits)) );
		uint network = value & mask;
		uint gateway = network | 1u;	// network + 1

		return new IPAddress( new byte[] {
			(byte)(gateway >> 24),
			(byte)(gateway >> 16),
			(byte)(gateway >> 8),
			(byte)gateway
		} );
	}

	private static bool IsOwnAddress( IPAddress candidate, List<IPAddress> ownAddresses ) {
		foreach( var own in ownAddresses ) {
			if( own.Equals( candidate ) )
				return true;
		}

		return false;
	}

	private static bool TryParsePrefix( string? value, out IPAddress address, out int bits )
		=> WgConfig.TryParseCidr( value, out address, out bits );

	public void Dispose() {
		// Weitere Messungen nach dem Beenden des Dienstes sind nicht mehr sinnvoll;
		// Ping selbst haelt keine Ressource an, die hier freigegeben werden muss.
		_disposed = true;
	}
}
