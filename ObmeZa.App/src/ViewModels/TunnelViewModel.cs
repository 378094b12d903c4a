/*
 * Holds one VPN connection's state for the UI: the service pushes data in through ApplySummary,
 * ApplyDetail, ApplyState, ApplyStatus, ApplyStats and AppendLog, and each setter raises change
 * notifications for the derived text and flag properties that read the same fields. User edits to
 * the full-tunnel, lockdown and auto-connect switches go back to the service through PushOptions.
 * That push is suppressed while ApplySummary writes service values, so incoming data is not echoed
 * back as a request. Lockdown and the two full-tunnel flags constrain each other, throughput is a
 * moving average over consecutive counter readings, and the log keeps a bounded list of recent
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeZa.App.Mvvm;
using ObmeZa.App.Services;
using ObmeZa.Shared;

namespace ObmeZa.App.ViewModels;

/// <summary>Ansicht einer Verbindung — Zustand, Details und Live-Log.</summary>
public sealed class TunnelViewModel : ObservableObject
{
    public const string TotpExplanationText =
        "Diese Verbindung lässt sich zusätzlich mit einem Einmalcode aus einer Authenticator-App schützen. Der Code wird beim Verbinden abgefragt.";

    /// <summary>
    /// AutoConnectHint shows this text while TOTP is off and the next one while it is on.
    /// </summary>
    public const string AutoConnectHintText =
        "Der Dienst baut diese Verbindung bereits vor Ihrer Anmeldung auf.";
    public const string AutoConnectHintTotpText =
        "Diese Verbindung ist mit einem Einmalcode geschützt. Sie wird deshalb erst nach Ihrer Anmeldung aufgebaut, sobald Sie den Code eingegeben haben.";
    /// <summary>Maximale Zahl bewahrter Protokollzeilen.</summary>
    private const int MaxLogLines = 400;

    /// <summary>Wie viele Durchsatzmessungen in den Mittelwert fließen.</summary>
    private const int ThroughputSampleCount = 5;

    /// <summary>
    /// Used only by PushOptions and ResyncOptionsAsync.
    /// </summary>
    private readonly VpnConnectionService _service;

    /// <summary>Solange <c>true</c>, werden geänderte Optionen nicht an den Dienst gesendet.</summary>
    private bool _suppressOptionPush;

    private TunnelState _state;
    private string? _endpoint;
    private bool _fullTunnelIpv4;
    private bool _fullTunnelIpv6;
    /// <summary>
    /// True when the configuration itself already routes all traffic of that family; feeds the
    /// display and editability of the full-tunnel switches unless the routing table is off.
    /// </summary>
    private bool _routesAllIpv4;
    private bool _routesAllIpv6;

    /// <summary>
    /// UpdateFullTunnelAvailability reads this: zero peers or more than one peer produce a block
    /// reason, and exactly one peer produces none unless the routing table is off.
    /// </summary>
    private int _peerCount;
    private bool _lockdown;
    /// <summary>
    /// Taken from the summary; together with both full-tunnel display values it decides whether
    /// lockdown may be switched on.
    /// </summary>
    private bool _lockdownPossible;
    /// <summary>
    /// Only changes the wording of LockdownHint.
    /// </summary>
    private bool _hasDns;

    /// <summary>Grund gegen die Umleitung des gesamten Datenverkehrs, sonst <c>null</c>.</summary>
    private string? _fullTunnelBlockReason;

    /// <summary>
    /// When true, the routesAll flags no longer force the display on or lock the switches, and with
    /// one peer it produces a block reason.
    /// </summary>
    private bool _routingTableOff;
    private bool _totpEnabled;
    private bool _autoConnect;
    private bool _autoConnectPending;
    /// <summary>
    /// Set from outside around service calls; while true, both CanConnect and CanDisconnect are
    /// false.
    /// </summary>
    private bool _isBusy;

    /// <summary>
    /// Capped at MaxLogLines, with the oldest entries dropped first; LogText is rebuilt from this
    /// list.
    /// </summary>
    private readonly List<string> _logLines = new();

    /// <summary>Nur <c>true</c>, wenn die letzte Abfrage tatsächlich Zählerstände geliefert hat.</summary>
    private bool _hasStats;
    /// <summary>
    /// Session counters, set to zero by ApplyState when the connection becomes inactive; the two
    /// totals below are not reset there.
    /// </summary>
    private long _rxBytes;
    private long _txBytes;
    private long _totalRxBytes;
    private long _totalTxBytes;
    private int? _latencyMs;
    private DateTimeOffset? _lastHandshake;
    /// <summary>
    /// Only ApplyStatus sets this, and ApplyState clears it for inactive states; StatusLine and
    /// DurationText read it.
    /// </summary>
    private DateTimeOffset? _since;
    private string? _lastError;

    /// <summary>Zählerstand, mit dem <see cref="UpdateThroughput"/> zuletzt gerechnet hat.</summary>
    /// <remarks><c>-1</c>, solange kein gültiger Stand vorliegt.</remarks>
    private long _lastCounterBytes = -1;
    /// <summary>
    /// Meaningful only while _lastCounterBytes is zero or more.
    /// </summary>
    private DateTimeOffset _lastCounterTime;

    /// <summary>
    /// After each enqueue the queue is trimmed to ThroughputSampleCount, so the average covers at
    /// most that many samples.
    /// </summary>
    private readonly Queue<double> _throughputSamples = new(ThroughputSampleCount);
    private double _throughputBytesPerSecond;

    /// <summary>
    /// These initial texts match the placeholders ApplyDetail writes when no peer is configured.
    /// </summary>
    private string _addressesText = "—";
    private string _dnsText = "—";
    private string _searchDomainsText = "—";
    private string _mtuText = "automatisch";
    private string _listenPortText = "automatisch";
    private string _peerFingerprint = "—";
    private string _peerEndpointText = "—";
    private string _allowedIpsText = "—";
    private string _keepaliveText = "aus";
    private string _presharedKeyText = "nein";
    private string _lastModifiedText = "—";
    private string _logText = string.Empty;

    public const string LockdownWarningText =
        "Blockiert allen Verkehr außerhalb des VPN — auch Drucker und Geräte im lokalen Netz.";

    public const string LatencyHintText =
        "Laufzeit eines Testpakets durch diese Verbindung. Das Ziel wird aus der Konfiguration geschätzt "
        + "(übliche erste Adresse des Verbindungsnetzes) und muss nicht die Gegenstelle selbst sein.";

    /// <summary>
    /// An empty string means no conflict; HasLocalNetworkConflict tests its length.
    /// </summary>
    private string _localNetworkConflict = string.Empty;

    /// <summary>Lässt immer nur eine Optionsübermittlung gleichzeitig laufen.</summary>
    private readonly SemaphoreSlim _optionPushGate = new(1, 1);

    /// <summary>
    /// Receives the exception of a failed SetOptionsAsync call before the state is re-read.
    /// </summary>
    private readonly Action<Exception> _onError;

    /// <summary>
    /// Name is fixed here and never changes; ApplySummary runs with pushes suppressed, so
    /// constructing the view model sends no options to the service.
    /// </summary>
    public TunnelViewModel(VpnConnectionService service, TunnelSummary summary, Action<Exception> onError)
    {
        _service = service;
        _onError = onError;
        Name = summary.Name;
        ApplySummary(summary);
    }

    public string Name { get; }

    public TunnelState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                // Every derived property that reads State is listed here; a new one that depends
                // on State must be added or bound views will not refresh.
                OnPropertiesChanged(nameof(StateText), nameof(StateInlineText), nameof(IsRunning), nameof(IsActive), nameof(IsTransitioning), nameof(CanConnect), nameof(CanDisconnect), nameof(StatusLine), nameof(HasValues), nameof(ValuesText), nameof(ShowTotals), nameof(StateAndDurationText), nameof(MetricsText), nameof(HasMetrics), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint), nameof(HasTraffic), nameof(HasLatency), nameof(ShowLocalNetworkConflictBeforeConnect));
            }
        }
    }

    public string StateText => Formatting.State(State);
    public string StateInlineText => Formatting.StateInline(State);
    public bool IsRunning => State == TunnelState.Running;
    /// <summary>
    /// Starting, Running and Stopping count as active; ApplyState treats Stopped, Unknown and
    /// Failed as inactive and clears the runtime values for them.
    /// </summary>
    public bool IsActive => State is TunnelState.Starting or TunnelState.Running or TunnelState.Stopping;
    public bool IsTransitioning => State is TunnelState.Starting or TunnelState.Stopping;

    /// <summary>
    /// Connect and disconnect are never both enabled, and both are off while IsBusy is set.
    /// </summary>
    public bool CanConnect => !IsActive && !IsBusy;
    public bool CanDisconnect => IsActive && !IsBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertiesChanged(nameof(CanConnect), nameof(CanDisconnect));
            }
        }
    }

    public string? LastError
    {
        get => _lastError;
        private set
        {
            if (SetProperty(ref _lastError, value))
            {
                OnPropertiesChanged(nameof(StatusLine), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint));
            }
        }
    }

    /// <summary>
    /// A failed state with a blank error falls back to a fixed text, and Running without a start
    /// time falls through to the plain state text.
    /// </summary>
    public string StatusLine => State switch
    {
        TunnelState.Failed => string.IsNullOrWhiteSpace(LastError) ? "Fehler beim Verbinden" : LastError!,
        TunnelState.Running when _since is not null => $"Verbunden seit {Formatting.Duration(_since)}",
        _ => StateText,
    };

    public string? Endpoint
    {
        get => _endpoint;
        private set
        {
            if (SetProperty(ref _endpoint, value))
            {
                OnPropertiesChanged(nameof(EndpointText), nameof(HasEndpoint), nameof(EndpointHostText));
            }
        }
    }

    public string EndpointText => _endpoint ?? string.Empty;
    public bool HasEndpoint => !string.IsNullOrWhiteSpace(_endpoint);
    public string EndpointHostText => Formatting.Host(_endpoint);

    public bool FullTunnelIpv4
    {
        get => _fullTunnelIpv4;
        set
        {
            if (SetProperty(ref _fullTunnelIpv4, value))
            {
                // Lockdown is reconciled first so that RaiseFullTunnelProperties and the push read
                // the updated _lockdown value.
                SyncLockdownWithFamilies();
                RaiseFullTunnelProperties();
                // Sends the current values of all four options, including any lockdown change made
                // just above.
                PushOptions();
            }
        }
    }

    public bool FullTunnelIpv6
    {
        get => _fullTunnelIpv6;
        set
        {
            if (SetProperty(ref _fullTunnelIpv6, value))
            {
                SyncLockdownWithFamilies();
                RaiseFullTunnelProperties();
                PushOptions();
            }
        }
    }

    /// <summary>Leitet die Konfiguration ohnehin den gesamten Verkehr, erscheint der Schalter eingeschaltet.</summary>
    public bool FullTunnelIpv4Display
    {
        // Example: with _routesAllIpv4 true and the routing table in use, the switch shows on even
        // if _fullTunnelIpv4 is false; with the routing table off it shows the stored flag.
        get => _routesAllIpv4 && !_routingTableOff ? true : _fullTunnelIpv4;
        // Writing the display writes the stored flag, which can change even while the displayed
        // value stays true.
        set => FullTunnelIpv4 = value;
    }

    public bool FullTunnelIpv6Display
    {
        get => _routesAllIpv6 && !_routingTableOff ? true : _fullTunnelIpv6;
        set => FullTunnelIpv6 = value;
    }

    /// <summary>
    /// The switch is locked when the configuration already routes the whole family and sets its
    /// own routes; with the routing table off only the stored flag counts, as in the display.
    /// With a block reason it stays editable only while on, so it can be turned off but not on.
    /// </summary>
    public bool CanEditFullTunnelIpv4 =>
        (!_routesAllIpv4 || _routingTableOff) && (_fullTunnelBlockReason is null || _fullTunnelIpv4);

    /// <summary>
    /// Same rule as for IPv4: locked while the configuration routes the whole family with its own
    /// routes, and with a block reason editable only while on.
    /// </summary>
    public bool CanEditFullTunnelIpv6 =>
        (!_routesAllIpv6 || _routingTableOff) && (_fullTunnelBlockReason is null || _fullTunnelIpv6);

    public bool HasFullTunnelNotice => _fullTunnelBlockReason is not null;

    /// <summary>
    /// With both flags off only the reason is shown; with either on, the text adds a request to
    /// switch it off, because the connection would fail to start.
    /// </summary>
    public string FullTunnelNotice =>
        _fullTunnelBlockReason is null
            ? string.Empty
            : (!_fullTunnelIpv4 && !_fullTunnelIpv6
                ? _fullTunnelBlockReason!
                : $"{_fullTunnelBlockReason} Bitte schalten Sie die Einstellung aus, sonst schlägt der Verbindungsaufbau fehl.");

    public string FullTunnelIpv4Hint => BuildFullTunnelHint(_routesAllIpv4, _fullTunnelIpv4, "IPv4");
    public string FullTunnelIpv6Hint => BuildFullTunnelHint(_routesAllIpv6, _fullTunnelIpv6, "IPv6");

    /// <summary>
    /// Priority of the texts: a block reason wins over routesAll, and routesAll wins over the
    /// default explanation.
    /// </summary>
    private string BuildFullTunnelHint(bool routesAll, bool enabled, string family)
    {
        if (_fullTunnelBlockReason is not null)
        {
            return enabled
                ? $"{_fullTunnelBlockReason} Bitte schalten Sie die Einstellung aus, sonst schlägt der Verbindungsaufbau fehl."
                : _fullTunnelBlockReason!;
        }

        if (routesAll)
        {
            return $"Diese Verbindung leitet bereits den gesamten {family}-Verkehr.";
        }

        return $"Ohne diesen Schalter gehen nur die in der Konfiguration festgelegten {family}-Netze über diese Verbindung.";
    }

    private void RaiseFullTunnelProperties()
    {
        // CanEditLockdown and LockdownHint are included because they read the full-tunnel display
        // values and the block reason.
        OnPropertiesChanged(
            nameof(FullTunnelIpv4Display),
            nameof(FullTunnelIpv6Display),
            nameof(CanEditFullTunnelIpv4),
            nameof(CanEditFullTunnelIpv6),
            nameof(FullTunnelIpv4Hint),
            nameof(FullTunnelIpv6Hint),
            nameof(HasFullTunnelNotice),
            nameof(FullTunnelNotice),
            nameof(CanEditLockdown),
            nameof(LockdownHint));
    }

    public string LockdownWarning => LockdownWarningText;

    /// <summary>
    /// Unchanged values return before any notification or push; turning lockdown off leaves both
    /// family flags as they are.
    /// </summary>
    public bool Lockdown
    {
        get => _lockdown;
        set
        {
            if (!SetProperty(ref _lockdown, value))
            {
                return;
            }
            if (value)
            {
                // Abriegeln setzt voraus, dass der gesamte Verkehr beider Adressfamilien durch die Verbindung geht.
                _fullTunnelIpv4 = true;
                _fullTunnelIpv6 = true;
                OnPropertiesChanged(nameof(FullTunnelIpv4), nameof(FullTunnelIpv6));
            }
            OnPropertiesChanged(nameof(LockdownHint));
            RaiseFullTunnelProperties();
            PushOptions();
        }
    }

    /// <summary>
    /// Once on, lockdown stays editable so it can be turned off; turning it on needs
    /// _lockdownPossible and both display values on.
    /// </summary>
    public bool CanEditLockdown => _lockdown || (_lockdownPossible && FullTunnelIpv4Display && FullTunnelIpv6Display);

    public string LockdownHint
    {
        get
        {
            // The checks run in this order, so a block reason hides the DNS and family hints even
            // when those also apply.
            if (_fullTunnelBlockReason is not null)
            {
                return _fullTunnelBlockReason!;
            }
            if (!_hasDns)
            {
                return "Diese Verbindung bringt keine eigenen DNS-Server mit. Abgeriegelt wäre auch der Weg zu den DNS-Servern im lokalen Netz versperrt — es ließe sich kein einziger Name mehr auflösen.";
            }
            if (!_lockdownPossible)
            {
                return "Diese Verbindung lässt sich nicht abriegeln.";
            }
            if (!FullTunnelIpv4Display || !FullTunnelIpv6Display)
            {
                return "Erst möglich, wenn der gesamte Datenverkehr sowohl für IPv4 als auch für IPv6 durch diese Verbindung geleitet wird.";
            }
            return _lockdown
                ? "Solange die Verbindung steht, ist außerhalb von ihr nichts erreichbar — auch keine Drucker und Netzlaufwerke im lokalen Netz."
                : "Eingeschaltet ist außerhalb dieser Verbindung nichts mehr erreichbar, auch nicht das lokale Netz.";
        }
    }

    /// <summary>
    /// Uses the display values, so a family the configuration already routes in full keeps lockdown
    /// on even after its stored flag goes off.
    /// </summary>
    private void SyncLockdownWithFamilies()
    {
        if (!_lockdown || (FullTunnelIpv4Display && FullTunnelIpv6Display))
        {
            return;
        }
        // Written to the field directly; no push happens here because the calling setter pushes
        // afterwards.
        _lockdown = false;
        OnPropertiesChanged(nameof(Lockdown));
    }

    public string LocalNetworkConflictText
    {
        get => _localNetworkConflict;
        private set
        {
            if (SetProperty(ref _localNetworkConflict, value))
            {
                OnPropertiesChanged(nameof(HasLocalNetworkConflict), nameof(ShowLocalNetworkConflictBeforeConnect));
            }
        }
    }

    public bool HasLocalNetworkConflict => _localNetworkConflict.Length > 0;

    /// <summary>Der Konflikthinweis erscheint nur, solange die Verbindung nicht aktiv ist.</summary>
    public bool ShowLocalNetworkConflictBeforeConnect => HasLocalNetworkConflict && !IsActive;

    /// <summary>
    /// Set only from a service summary; there is no public way to change it here.
    /// </summary>
    public bool TotpEnabled
    {
        get => _totpEnabled;
        private set
        {
            if (SetProperty(ref _totpEnabled, value))
            {
                OnPropertiesChanged(nameof(TotpStateText), nameof(TotpActionText), nameof(AutoConnectHint));
            }
        }
    }

    public string TotpStateText
        => _totpEnabled ? "Eingerichtet — beim Verbinden wird ein Einmalcode abgefragt." : "Nicht eingerichtet.";

    public string TotpActionText => _totpEnabled ? "Entfernen …" : "Einrichten …";
    public string TotpExplanation => TotpExplanationText;

    public bool AutoConnect
    {
        get => _autoConnect;
        set
        {
            if (SetProperty(ref _autoConnect, value))
            {
                // Like the other option setters, this sends all four options, not only
                // AutoConnect.
                PushOptions();
            }
        }
    }

    public bool AutoConnectPending
    {
        get => _autoConnectPending;
        // Only mirrored from the summary and never sent back to the service.
        private set => SetProperty(ref _autoConnectPending, value);
    }

    public string AutoConnectHint => _totpEnabled ? AutoConnectHintTotpText : AutoConnectHintText;

    // ----- Verbindungsdaten -----

    public string DurationText => Formatting.Duration(_since);
    public string TrafficText => Formatting.Transfer(_rxBytes, _txBytes);
    public string LatencyText => Formatting.Latency(_latencyMs);
    public string LatencyHint => LatencyHintText;
    public string HandshakeText => Formatting.Age(_lastHandshake);

    /// <summary>Dauer, Datenmenge und Latenz einer laufenden Verbindung in einer Zeile.</summary>
    public string ValuesText
    {
        get
        {
            // Example: with a duration D, no stats and a latency L, the result is "D · L"; an
            // inactive connection always gives an empty string.
            if (!IsRunning)
            {
                return string.Empty;
            }
            var parts = new List<string>(3);
            var duration = DurationText;
            if (!string.IsNullOrEmpty(duration))
            {
                parts.Add(duration);
            }
            // Traffic appears only when the last stats reading was available, even though the byte
            // counters may hold values.
            if (_hasStats)
            {
                parts.Add(TrafficText);
            }
            var latency = LatencyText;
            if (!string.IsNullOrEmpty(latency))
            {
                parts.Add(latency);
            }
            return string.Join(" · ", parts);
        }
    }

    public bool HasValues => ValuesText.Length > 0;

    public string TotalTrafficText => $"gesamt: {Formatting.Transfer(_totalRxBytes, _totalTxBytes)}";

    /// <summary>
    /// Totals survive disconnects because ApplyState does not reset them.
    /// </summary>
    public bool ShowTotals => _totalRxBytes > 0 || _totalTxBytes > 0;

    /// <summary>Zustand, bei laufender Verbindung mit Dauer.</summary>
    public string StatusValueText
    {
        get
        {
            // Same result as StateAndDurationText; both are notified by the same update methods.
            var duration = IsRunning ? DurationText : string.Empty;
            return duration.Length == 0 ? StateInlineText : $"{StateInlineText} · {duration}";
        }
    }

    /// <summary>Fehlertext bei gescheiterter Verbindung, sonst leer.</summary>
    public string StatusHintText => State == TunnelState.Failed
        ? (string.IsNullOrWhiteSpace(LastError)
            ? "Die Verbindung konnte nicht aufgebaut werden. Bitte versuchen Sie es erneut."
            : LastError!)
        : string.Empty;

    public bool HasStatusHint => StatusHintText.Length > 0;

    public string TrafficDownText => $"↓ {Formatting.Bytes(_rxBytes)}";
    public string TrafficUpText => $"↑ {Formatting.Bytes(_txBytes)}";

    /// <summary>
    /// Both flags require a running connection, so stale values never show after a disconnect.
    /// </summary>
    public bool HasTraffic => IsRunning && _hasStats;
    public bool HasLatency => IsRunning && LatencyText.Length > 0;

    /// <summary>Gleitender Mittelwert über die letzten <see cref="ThroughputSampleCount"/> Messungen.</summary>
    public double ThroughputBytesPerSecond
    {
        // Set only by UpdateThroughput and ResetThroughput.
        get => _throughputBytesPerSecond;
        private set => SetProperty(ref _throughputBytesPerSecond, value);
    }

    public string StateAndDurationText
    {
        get
        {
            var duration = IsRunning ? DurationText : string.Empty;
            return duration.Length == 0 ? StateInlineText : $"{StateInlineText} · {duration}";
        }
    }

    /// <summary>Datenmenge und Latenz einer laufenden Verbindung, ohne Dauer.</summary>
    public string MetricsText
    {
        // Like ValuesText but without the duration, so it needs no timer-driven refresh.
        get
        {
            if (!IsRunning)
            {
                return string.Empty;
            }
            var parts = new List<string>(2);
            if (_hasStats)
            {
                parts.Add(Formatting.Transfer(_rxBytes, _txBytes));
            }
            var latency = LatencyText;
            if (latency.Length > 0)
            {
                parts.Add(latency);
            }
            return string.Join(" · ", parts);
        }
    }

    public bool HasMetrics => MetricsText.Length > 0;
    public string AddressesText
    {
        get => _addressesText;
        private set => SetProperty(ref _addressesText, value);
    }
    public string DnsText
    {
        get => _dnsText;
        private set => SetProperty(ref _dnsText, value);
    }
    public string SearchDomainsText
    {
        get => _searchDomainsText;
        private set => SetProperty(ref _searchDomainsText, value);
    }
    public string MtuText
    {
        get => _mtuText;
        private set => SetProperty(ref _mtuText, value);
    }
    public string ListenPortText
    {
        get => _listenPortText;
        private set => SetProperty(ref _listenPortText, value);
    }
    public string PeerFingerprint
    {
        get => _peerFingerprint;
        private set => SetProperty(ref _peerFingerprint, value);
    }
    public string PeerEndpointText
    {
        get => _peerEndpointText;
        private set => SetProperty(ref _peerEndpointText, value);
    }
    public string AllowedIpsText
    {
        get => _allowedIpsText;
        private set => SetProperty(ref _allowedIpsText, value);
    }
    public string KeepaliveText
    {
        get => _keepaliveText;
        private set => SetProperty(ref _keepaliveText, value);
    }
    public string PresharedKeyText
    {
        get => _presharedKeyText;
        private set => SetProperty(ref _presharedKeyText, value);
    }
    public string LastModifiedText
    {
        get => _lastModifiedText;
        private set => SetProperty(ref _lastModifiedText, value);
    }

    /// <summary><c>null</c>, solange noch kein Protokoll gelesen wurde, s. <see cref="ResetLog"/>.</summary>
    public uint? LogCursor { get; private set; }

    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    /// <summary>Trägt einen vom Dienst gelieferten Stand ein, ohne Optionen zurückzusenden.</summary>
    public void ApplySummary(TunnelSummary summary)
    {
        // A field assignment like this flag, rather than a parameter, is what makes the setters'
        // PushOptions calls return immediately.
        _suppressOptionPush = true; // sonst gingen mitgelieferte Werte als Anforderung zurück
        try
        {
            State = summary.State;
            Endpoint = summary.Endpoint;
            // Routing data and peer count must be stored before UpdateFullTunnelAvailability,
            // which must in turn run before the full-tunnel setters so their notices and lockdown
            // checks see the current block reason.
            _routesAllIpv4 = summary.RoutesAllIpv4;
            _routesAllIpv6 = summary.RoutesAllIpv6;
            _peerCount = summary.PeerCount;
            _routingTableOff = ResolveRoutingTableOff(summary);
            UpdateFullTunnelAvailability();
            FullTunnelIpv4 = summary.FullTunnelIpv4;
            FullTunnelIpv6 = summary.FullTunnelIpv6;
            _hasDns = summary.HasDns;
            // Both are set before Lockdown so the notifications it raises read the new values.
            _lockdownPossible = summary.LockdownPossible;
            // If lockdown goes from off to on here, the setter forces both full-tunnel fields on,
            // whatever the summary said for them.
            Lockdown = summary.Lockdown;
            RaiseFullTunnelProperties();
            TotpEnabled = summary.TotpEnabled;
            AutoConnect = summary.AutoConnect;
            AutoConnectPending = summary.AutoConnectPending;
            LocalNetworkConflictText = summary.LocalNetworkConflict ?? string.Empty;
            // Totals are taken only when nonzero, so a summary without totals keeps values already
            // received through ApplyStats.
            if (summary.TotalRxBytes > 0 || summary.TotalTxBytes > 0)
            {
                _totalRxBytes = summary.TotalRxBytes;
                _totalTxBytes = summary.TotalTxBytes;
                OnPropertiesChanged(nameof(TotalTrafficText), nameof(ShowTotals));
            }
        }
        finally
        {
            // Runs even if a setter throws, so later user edits are still pushed.
            _suppressOptionPush = false;
        }
    }

    /// <summary>
    /// Übernimmt einen neuen Zustand; ist die Verbindung nicht mehr aktiv, werden die
    /// Laufzeitwerte und der Durchsatz zurückgesetzt.
    /// </summary>
    public void ApplyState(TunnelState state, string? lastError)
    {
        // A stored error is kept only for Failed; any other state clears it.
        State = state;
        LastError = state == TunnelState.Failed ? lastError : null;
        // These three states count as inactive: session counters, latency, start time and
        // throughput go back to empty, while totals stay.
        if (state is TunnelState.Stopped or TunnelState.Unknown or TunnelState.Failed)
        {
            _hasStats = false;
            _since = null;
            _latencyMs = null;
            _rxBytes = 0;
            _txBytes = 0;
            ResetThroughput();
            OnPropertiesChanged(nameof(StatusLine), nameof(DurationText), nameof(TrafficText), nameof(LatencyText), nameof(ValuesText), nameof(HasValues), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint), nameof(TrafficDownText), nameof(TrafficUpText), nameof(HasTraffic), nameof(HasLatency), nameof(MetricsText), nameof(HasMetrics), nameof(StateAndDurationText));
        }

        if (state == TunnelState.Starting)
        {
            ResetLog(); // neue Verbindung — das bisherige Protokoll gilt nur für die alte
        }
    }

    public void ApplyStatus(TunnelStatus status)
    {
        // Applies the same rule for LastError as ApplyState, and is the only place that sets the
        // start time.
        State = status.State;
        LastError = status.State == TunnelState.Failed ? status.LastError : null;
        _since = status.Since;
        OnPropertiesChanged(nameof(StatusLine), nameof(DurationText), nameof(ValuesText), nameof(HasValues), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint), nameof(StateAndDurationText));
    }

    public void ApplyStats(TunnelStats stats)
    {
        // Counters are copied even when unavailable; HasTraffic and the text properties then hide
        // them because _hasStats is false.
        _hasStats = stats.Available;
        _rxBytes = stats.RxBytes;
        _txBytes = stats.TxBytes;
        _totalRxBytes = stats.TotalRxBytes;
        _totalTxBytes = stats.TotalTxBytes;
        _latencyMs = stats.LatencyMs;
        _lastHandshake = stats.LastHandshake;
        // An unavailable reading passes -1, which resets the throughput instead of producing a
        // zero sample.
        UpdateThroughput(stats.Available ? stats.RxBytes + stats.TxBytes : -1);
        OnPropertiesChanged(nameof(HandshakeText), nameof(TrafficText), nameof(LatencyText), nameof(TotalTrafficText), nameof(ShowTotals), nameof(StatusLine), nameof(ValuesText), nameof(HasValues), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint), nameof(TrafficDownText), nameof(TrafficUpText), nameof(HasTraffic), nameof(HasLatency), nameof(MetricsText), nameof(HasMetrics), nameof(StateAndDurationText));
    }

    /// <summary>
    /// Trägt einen neuen Zählerstand ein und berechnet den Durchsatz neu.
    /// <c>totalBytes &lt; 0</c> setzt den Durchsatz zurück.
    /// </summary>
    private void UpdateThroughput(long totalBytes)
    {
        // Example: a previous reading of 1,000,000 bytes and a current one of 1,500,000 bytes
        // taken 2 s later add a sample of 250,000 B/s, and the property becomes the mean of up to
        // five such samples.
        if (totalBytes < 0)
        {
            ResetThroughput();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var previousBytes = _lastCounterBytes;
        var previousTime = _lastCounterTime;
        // The baseline moves to this reading before any check, so even a discarded sample makes
        // the next one measure from here.
        _lastCounterBytes = totalBytes;
        _lastCounterTime = now;

        if (previousBytes < 0 || totalBytes < previousBytes)
        {
            // Erster Stand oder zurückgesetzter Zähler — die bisherigen Messungen gelten nicht mehr.
            _throughputSamples.Clear();
            ThroughputBytesPerSecond = 0;
            return;
        }

        var elapsedSeconds = (now - previousTime).TotalSeconds;
        // The sample is dropped but the stored baseline stays updated, and the previous average
        // remains shown.
        if (elapsedSeconds is < 0.2 or > 30)
        {
            // Zu kurzer oder zu langer Abstand ergäbe keinen verlässlichen Wert.
            return;
        }

        _throughputSamples.Enqueue((totalBytes - previousBytes) / elapsedSeconds);
        while (_throughputSamples.Count > ThroughputSampleCount)
        {
            _throughputSamples.Dequeue();
        }

        ThroughputBytesPerSecond = _throughputSamples.Average();
    }

    private void ResetThroughput()
    {
        // Setting the counter to -1 makes the next reading a first reading, which only seeds the
        // baseline.
        _throughputSamples.Clear();
        _lastCounterBytes = -1;
        ThroughputBytesPerSecond = 0;
    }

    /// <summary>Aktualisiert die zeitabhängigen Texte einer laufenden Verbindung.</summary>
    public void RefreshRuntimeTexts()
    {
        // Only raises notifications so bound views re-read the duration and the texts built from
        // it; nothing happens unless the connection is running.
        if (!IsRunning)
        {
            return;
        }
        OnPropertiesChanged(nameof(DurationText), nameof(StatusLine), nameof(ValuesText), nameof(HasValues), nameof(StatusValueText), nameof(StatusHintText), nameof(HasStatusHint), nameof(StateAndDurationText));
    }

    /// <summary>Übernimmt die vollständigen Konfigurationsdetails der Verbindung.</summary>
    public void ApplyDetail(TunnelDetail detail)
    {
        // The summary goes first, with option pushes suppressed, before the configuration texts
        // are filled in.
        ApplySummary(detail.Summary);
        AddressesText = Formatting.List(detail.Addresses);
        DnsText = Formatting.List(detail.Dns);
        SearchDomainsText = Formatting.List(detail.SearchDomains);
        MtuText = Formatting.OptionalNumber(detail.Mtu, "automatisch");
        ListenPortText = Formatting.OptionalNumber(detail.ListenPort, "automatisch");
        LastModifiedText = detail.LastModified is null
            ? "—"
            : detail.LastModified.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

        // Only the first peer's details are shown; with no peers every field falls back to its
        // placeholder.
        var peer = detail.Peers.Count > 0 ? detail.Peers[0] : null;
        if (peer is null)
        {
            PeerFingerprint = "—";
            PeerEndpointText = "—";
            AllowedIpsText = "—";
            KeepaliveText = "aus";
            PresharedKeyText = "nein";
        }
        else
        {
            PeerFingerprint = Formatting.Optional(peer.PublicKeyFingerprint);
            PeerEndpointText = Formatting.Optional(peer.Endpoint);
            AllowedIpsText = Formatting.List(peer.AllowedIps);
            KeepaliveText = peer.PersistentKeepalive is { } keepalive ? $"{keepalive} s" : "aus";
            PresharedKeyText = peer.HasPresharedKey ? "ja" : "nein";
        }
        // Example: with three peers the fingerprint reads "3 Gegenstellen konfiguriert", while
        // endpoint, allowed IPs and keepalive still show the first peer.
        if (detail.Peers.Count > 1)
        {
            PeerFingerprint = $"{detail.Peers.Count} Gegenstellen konfiguriert";
        }
    }

    /// <summary>
    /// Der gesamte Verkehr lässt sich nur umleiten, wenn genau eine Gegenstelle konfiguriert
    /// ist und die Verbindung ihre Routen selbst setzt.
    /// </summary>
    private void UpdateFullTunnelAvailability()
    {
        // Zero peers, one peer with the routing table off, and two or more peers each yield a
        // reason; only one peer with the routing table in use yields null.
        var reason = _peerCount switch
        {
            0 => "Für diese Verbindung ist keine Gegenstelle hinterlegt; der gesamte Datenverkehr lässt sich dafür nicht umleiten.",
            1 => _routingTableOff
                ? "Diese Verbindung setzt selbst keine Routen (Table = off); der gesamte Datenverkehr lässt sich dafür nicht umleiten."
                : null,
            _ => "Diese Verbindung nutzt mehrere Gegenstellen; der gesamte Datenverkehr lässt sich dafür nicht umleiten."
        };
        // An unchanged reason returns early, so repeated summaries raise no extra notifications.
        if (string.Equals(_fullTunnelBlockReason, reason, StringComparison.Ordinal))
        {
            return;
        }
        _fullTunnelBlockReason = reason;
        RaiseFullTunnelProperties();
    }

    /// <summary>
    /// Passes the summary flag through unchanged.
    /// </summary>
    private static bool ResolveRoutingTableOff(TunnelSummary summary)
        => summary.RoutingTableOff;

    /// <summary>Hängt neu gelieferte Protokollzeilen an die Anzeige an.</summary>
    public void AppendLog(LogResponse response)
    {
        // The cursor is stored even when no lines arrived, so the next request continues from the
        // position the service returned.
        LogCursor = response.Cursor;
        if (response.Lines.Count == 0)
        {
            return;
        }

        foreach (var line in response.Lines)
        {
            _logLines.Add($"{Formatting.LogTime(line.Timestamp)}  {line.Text.TrimEnd()}");
        }
        // Example: 390 kept lines plus 30 new ones make 420, so the first 20 are removed.
        if (_logLines.Count > MaxLogLines)
        {
            _logLines.RemoveRange(0, _logLines.Count - MaxLogLines);
        }
        // The full text is rebuilt on every call; the capacity is only an estimate of 64
        // characters per line.
        var builder = new StringBuilder(_logLines.Count * 64);
        foreach (var entry in _logLines)
        {
            builder.AppendLine(entry);
        }
        LogText = builder.ToString();
    }

    public void ResetLog()
    {
        _logLines.Clear();
        // A null cursor marks that no log has been read for the current connection yet.
        LogCursor = null;
        LogText = string.Empty;
    }

    /// <summary>Sendet die geänderten Optionen an den Dienst.</summary>
    private async void PushOptions()
    {
        // The check happens before the first await, so it sees the flag ApplySummary set; this
        // method is async void and runs fire-and-forget from the setters.
        if (_suppressOptionPush)
        {
            return;
        }
        // Pushes run one at a time; each sends the field values current when it gets through the
        // gate, so a later push carries the newest state.
        await _optionPushGate.WaitAsync();
        try
        {
            await _service.SetOptionsAsync(Name, _fullTunnelIpv4, _fullTunnelIpv6, _lockdown, _autoConnect);
        }
        catch (Exception error)
        {
            _onError(error);
            // Runs while the gate is still held; the resync goes through ApplySummary, whose
            // suppression flag stops a nested push from waiting on that held gate.
            await ResyncOptionsAsync();
        }
        finally
        {
            _optionPushGate.Release();
        }
    }

    /// <summary>Holt nach einem Fehler den tatsächlichen Stand vom Dienst zurück.</summary>
    private async Task ResyncOptionsAsync()
    {
        try
        {
            // Any exception here is swallowed, so a failed push followed by an unreachable service
            // leaves the user's values in view.
            var detail = await _service.GetTunnelAsync(Name);
            ApplySummary(detail.Summary);
        }
        catch (Exception)
        {
            // Der Dienst ist nicht erreichbar; der bisherige Stand bleibt stehen.
        }
    }
}
