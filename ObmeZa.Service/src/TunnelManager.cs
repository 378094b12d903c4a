/*
 * Keeps each tunnel as two files in the tunnels directory: a .conf configuration and a .json
 * options file. A tunnel is brought up by writing a derived runtime configuration into the runtime
 * directory, then installing and starting a per-tunnel OS service. Per-tunnel state held only in
 * memory lives in Runtime objects in a concurrent dictionary; which tunnels exist is always read
 * from the files. A one-slot semaphore serialises changes to files and services, while the wait
 * for a starting service and the reads of lists, status, stats and logs run outside it. Connecting
 * flows from ConnectAsync through service install and start into WaitUntilRunningAsync, and every
 * connect failure passes through FailConnect. A timer started in StartAsync marks running tunnels
 * Failed when their service stops on its own.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObmeZa.Service.Config;
using ObmeZa.Service.Interop;
using ObmeZa.Service.Net;
using ObmeZa.Service.Security;
using ObmeZa.Shared;
using OtpNet;

namespace ObmeZa.Service;

/// <summary>
/// Verwaltet die gespeicherten Tunnel unter dem Datenverzeichnis (<c>tunnels/</c>), ihre
/// Einmalcodes und ihr Protokoll und baut sie über je einen eigenen Tunneldienst auf und ab.
/// </summary>
public sealed class TunnelManager : ITunnelManager, IHostedService, IDisposable
{
    /// <summary>
    /// One prefix builds all three per-tunnel names. A tunnel "Home" gets the adapter AdapterPrefix
    /// + "Home", the service ServicePrefix + "Home" and the runtime file AdapterPrefix +
    /// "Home.conf".
    /// </summary>
    internal const string AdapterPrefix = "ELS-";
    internal const string ServicePrefix = "WireGuardTunnel$" + AdapterPrefix;
    /// <summary>
    /// UniqueName keeps names within this length, including any numeric suffix.
    /// </summary>
    private const int MaxNameLength = 28;
    private const int MaxLogEntries = 400;
    private const int MaxTotpFailures = 5;
    /// <summary>
    /// This one span is both the window in which failed codes are counted and the length of the
    /// resulting lockout.
    /// </summary>
    private static readonly TimeSpan TotpWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TotpSetupLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// With the 30-second start timeout, WaitUntilRunningAsync polls at most about 120 times.
    /// </summary>
    private static readonly TimeSpan StartPollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(2);

    /// <summary>Windows-Fehler, mit denen eine Richtlinie den Start des Programms verhindert.</summary>
    private static readonly int[] PolicyBlockErrors = [1260, 225, 4551];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _tunnelsDirectory;
    private readonly string _runtimeDirectory;
    private readonly ServiceController _services;
    private readonly LocalNetworkInspector _inspector;
    private readonly GatewayPinger _pinger;
    private readonly ILogger<TunnelManager> _logger;
    /// <summary>
    /// Serialises every change to tunnel files, options and service installation. Because
    /// SemaphoreSlim is not reentrant, a method holding it must not call another method that takes
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Entries are created lazily by GetRuntime. Case-insensitive keys make differently cased
    /// spellings of one tunnel share a single entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Runtime> _runtime = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the random setup id, and held only in memory, so pending setups are lost when the
    /// service restarts.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingTotpSetup> _pendingSetups = new(StringComparer.Ordinal);
    private Timer? _watcher;

    internal TunnelManager(string dataRoot, ServiceController services, LocalNetworkInspector inspector,
        GatewayPinger pinger, ILogger<TunnelManager> logger)
    {
        _tunnelsDirectory = Path.Combine(dataRoot, "tunnels");
        _runtimeDirectory = Path.Combine(dataRoot, "runtime");
        _services = services;
        _inspector = inspector;
        _pinger = pinger;
        _logger = logger;
        // The directories are prepared in the constructor, before StartAsync enumerates the
        // tunnels directory.
        ProtectedStateFiles.EnsureDirectory(dataRoot, DirectoryProtection.DataRoot);
        ProtectedStateFiles.EnsureDirectory(_tunnelsDirectory, DirectoryProtection.Private);
        ProtectedStateFiles.EnsureDirectory(_runtimeDirectory, DirectoryProtection.Private);
    }

    public event EventHandler<TunnelStateChangedEvent>? StateChanged;

    public event EventHandler? TunnelsChanged;

    // ---------- Dienststart ----------

    /// <summary>
    /// Verbindet die Tunnel mit automatischem Verbindungsaufbau; solche mit Einmalcode bleiben
    /// vorgemerkt, bis sie jemand mit Code verbindet. Danach überwacht ein Zeitgeber die Tunneldienste.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var name in ListNames())
        {
            // A tunnel whose service survived is taken over and is never auto-connected a second
            // time.
            if (TakeOverRunning(name))
                continue;
            var options = LoadOptions(name);
            if (!options.AutoConnect)
                continue;
            // A tunnel with a one-time code cannot connect unattended, so it is only marked
            // pending. ConnectAsync or DisableTotpAsync clears the mark later.
            if (options.TotpSecret is not null)
            {
                GetRuntime(name).AutoConnectPending = true;
                continue;
            }

            // Each auto-connect runs in the background, so host startup does not wait up to 30
            // seconds per tunnel. A failure is only logged here, because FailConnect has already
            // set the Failed state.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ConnectAsync(name, options.FullTunnelIpv4, options.FullTunnelIpv6, options.Lockdown, null,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Automatischer Verbindungsaufbau für \"{Tunnel}\" fehlgeschlagen.", name);
                }
            }, CancellationToken.None);
        }

        // The timer first fires after two seconds, then every two seconds. An overlapping tick is
        // harmless because WatchTunnelServices only acts when it wins the gate.
        _watcher = new Timer(_ => WatchTunnelServices(), null, WatchInterval, WatchInterval);
        return Task.CompletedTask;
    }

    /// <summary>Übernimmt einen eigenen Tunneldienst, der einen Neustart dieses Dienstes überdauert hat.</summary>
    private bool TakeOverRunning(string name)
    {
        try
        {
            // Only a running service that QueryOwnership reports as Own is taken over. Otherwise
            // false is returned and StartAsync treats the tunnel as stopped.
            if (_services.Query(ServicePrefix + name) != ServiceRunState.Running
                || _services.QueryOwnership(ServicePrefix + name) != ServiceOwnership.Own)
                return false;
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "Der Tunneldienst für \"{Tunnel}\" ließ sich nicht prüfen.", name);
            return false;
        }

        var path = RuntimeConfigPath(name);
        // The connect time is approximated by the runtime file's write time, because ConnectAsync
        // writes that file just before starting the service. Without the file, the current time is
        // used.
        GetRuntime(name).Since = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTimeOffset.UtcNow;
        SetState(name, TunnelState.Running, null);
        Log(name, "Die bestehende Verbindung wurde übernommen.");
        return true;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the watcher stops. Tunnel services keep running, so the next start can take them
        // over through TakeOverRunning.
        _watcher?.Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _gate.Dispose();
    }

    // ---------- Verwaltung ----------

    public Task<IReadOnlyList<TunnelSummary>> ListAsync(CancellationToken ct)
    {
        IReadOnlyList<TunnelSummary> list = ListNames()
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(name => BuildSummary(name, LoadConfig(name), LoadOptions(name)))
            .ToList();
        return Task.FromResult(list);
    }

    public Task<TunnelDetail> GetAsync(string name, CancellationToken ct)
    {
        name = ResolveName(name);
        var config = LoadConfig(name);
        var options = LoadOptions(name);
        return Task.FromResult(new TunnelDetail
        {
            Summary = BuildSummary(name, config, options),
            Addresses = [.. config.Interface.Addresses],
            Dns = [.. config.Interface.Dns],
            SearchDomains = [.. config.Interface.SearchDomains],
            Mtu = config.Interface.Mtu,
            ListenPort = config.Interface.ListenPort,
            LastModified = options.LastModified,
            Peers = config.Peers.Select(peer => new PeerDetail
            {
                PublicKeyFingerprint = Fingerprint(peer.PublicKey),
                Endpoint = peer.Endpoint,
                AllowedIps = [.. peer.AllowedIps],
                PersistentKeepalive = peer.PersistentKeepalive,
                HasPresharedKey = !string.IsNullOrEmpty(peer.PresharedKey)
            }).ToList()
        });
    }

    public async Task<TunnelSummary> AddAsync(string configText, string? desiredName, CancellationToken ct)
    {
        // The text is parsed before the gate is taken, so an invalid configuration fails without
        // blocking other operations.
        var config = WgConfig.Parse(configText);
        string name;
        var options = new TunnelOptions();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = UniqueName(desiredName);
            // Drops any in-memory state left under this name, so a new tunnel does not inherit an
            // earlier tunnel's log, counters or lockout.
            _runtime.TryRemove(name, out _);
            StoreConfig(name, config, options, "Verbindung angelegt.");
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
        return BuildSummary(name, config, options);
    }

    public Task<TunnelSummary> ImportEncryptedAsync(string containerText, string password, string? desiredName,
        CancellationToken ct) =>
        AddAsync(ConfigContainer.Decrypt(containerText, password), desiredName, ct);

    public async Task<TunnelSummary> UpdateAsync(string name, string configText, CancellationToken ct)
    {
        var config = WgConfig.Parse(configText, allowKeepExistingKeys: true);
        TunnelOptions options;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            config.AdoptKeysFrom(LoadConfig(name));
            // The stored options are loaded and saved back, so the one-time-code secret, the
            // traffic totals and the mode flags survive the replacement; only LastModified
            // changes.
            options = LoadOptions(name);
            StoreConfig(name, config, options, "Die Konfiguration wurde ersetzt; sie gilt ab dem nächsten Verbindungsaufbau.");
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
        return BuildSummary(name, config, options);
    }

    /// <summary>Speichert eine neue Konfiguration mit Änderungszeit und protokolliert sie samt Hinweisen des Parsers.</summary>
    private void StoreConfig(string name, WgConfig config, TunnelOptions options, string logText)
    {
        SaveConfig(name, config);
        options.LastModified = DateTimeOffset.UtcNow;
        SaveOptions(name, options);
        Log(name, logText);
        // Each parser diagnostic becomes its own log line, after the main entry.
        foreach (var diagnostic in config.Diagnostics)
            Log(name, diagnostic);
    }

    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        name = ResolveName(name);
        // Disconnecting happens before the gate is taken, because DisconnectAsync takes the gate
        // itself.
        if (GetRuntime(name).State is TunnelState.Starting or TunnelState.Running)
            await DisconnectAsync(name, ct).ConfigureAwait(false);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // File.Delete does not throw for a missing file, so a tunnel without an options or
            // runtime file is still removed.
            File.Delete(ConfigPath(name));
            File.Delete(OptionsPath(name));
            File.Delete(RuntimeConfigPath(name));
            _runtime.TryRemove(name, out _);
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetOptionsAsync(string name, bool? fullTunnelIpv4, bool? fullTunnelIpv6, bool? lockdown,
        bool? autoConnect, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            var options = LoadOptions(name);
            // A null argument keeps the stored value, so callers send only the options they
            // change.
            options.FullTunnelIpv4 = fullTunnelIpv4 ?? options.FullTunnelIpv4;
            options.FullTunnelIpv6 = fullTunnelIpv6 ?? options.FullTunnelIpv6;
            options.Lockdown = lockdown ?? options.Lockdown;
            options.AutoConnect = autoConnect ?? options.AutoConnect;
            SaveOptions(name, options);
            Log(name, "Die Verbindungsoptionen wurden geändert.");
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------- Einmalcodes ----------

    public Task<TotpSetupResponse> BeginTotpSetupAsync(string name, CancellationToken ct)
    {
        name = ResolveName(name);
        // A tunnel that already has a secret is refused. Otherwise several pending setups for the
        // same tunnel may coexist, and the first one confirmed wins.
        if (LoadOptions(name).TotpSecret is not null)
        {
            throw new VpnException(IpcErrorCode.AlreadyExists,
                "Für diese Verbindung ist bereits ein Einmalcode eingerichtet.");
        }

        // The random key is 20 bytes (160 bits), which Base32 turns into a 32-character secret.
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var setupId = Guid.NewGuid().ToString("N");
        // The secret is kept only in memory until it is confirmed, at most for the 10-minute setup
        // lifetime.
        _pendingSetups[setupId] = new PendingTotpSetup(name, secret, DateTimeOffset.UtcNow + TotpSetupLifetime);
        return Task.FromResult(new TotpSetupResponse
        {
            SetupId = setupId,
            Secret = secret,
            OtpAuthUri = $"otpauth://totp/SolteVan:{Uri.EscapeDataString(name)}?secret={secret}&issuer=SolteVan"
        });
    }

    public async Task ConfirmTotpSetupAsync(string name, string code, string setupId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            // The setup must exist, must belong to this tunnel (compared ignoring case) and must
            // not have expired; every other case reports NotFound.
            if (!_pendingSetups.TryGetValue(setupId, out var setup)
                || !string.Equals(setup.Name, name, StringComparison.OrdinalIgnoreCase)
                || setup.Expires < DateTimeOffset.UtcNow)
            {
                throw new VpnException(IpcErrorCode.NotFound,
                    "Die Einrichtung des Einmalcodes ist abgelaufen. Bitte beginnen Sie sie erneut.");
            }

            // The code is verified before the pending setup is removed, so a wrong code leaves the
            // setup open for another try until it expires or the lockout starts.
            VerifyCode(name, setup.Secret, code);
            _pendingSetups.TryRemove(setupId, out _);
            var options = LoadOptions(name);
            options.TotpSecret = setup.Secret;
            SaveOptions(name, options);
            Log(name, "Der Einmalcode wurde eingerichtet.");
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DisableTotpAsync(string name, string code, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            var options = LoadOptions(name);
            // With no secret stored, the method returns through the finally block without logging
            // or raising TunnelsChanged.
            if (options.TotpSecret is null)
                return;
            VerifyCode(name, options.TotpSecret, code);
            options.TotpSecret = null;
            SaveOptions(name, options);
            // Clears the pending mark that StartAsync sets; it does not start a connection.
            GetRuntime(name).AutoConnectPending = false;
            Log(name, "Der Einmalcode wurde entfernt.");
        }
        finally
        {
            _gate.Release();
        }

        TunnelsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Prüft einen Code (RFC 6238, ±1 Schritt). Fünf falsche Codes innerhalb von fünf Minuten
    /// sperren den Tunnel für fünf Minuten.
    /// </summary>
    private void VerifyCode(string name, string secret, string? code)
    {
        var runtime = GetRuntime(name);
        var now = DateTimeOffset.UtcNow;
        // The lock on the Runtime instance guards its failure list and lockout time. Log at the
        // lockout step takes the same lock again, which is allowed because Monitor locks are
        // reentrant.
        lock (runtime)
        {
            // The lockout is checked before the code itself, so a locked tunnel reports TotpLocked
            // even when no code is given.
            if (runtime.TotpLockedUntil > now)
                throw TotpLocked();
            if (string.IsNullOrWhiteSpace(code))
                throw new VpnException(IpcErrorCode.TotpRequired, "Für diese Verbindung wird ein Einmalcode benötigt.");

            var totp = new Totp(Base32Encoding.ToBytes(secret));
            // VerificationWindow(1, 1) accepts the previous, current and next time step. With the
            // library's default 30-second step, that spans about 90 seconds.
            if (totp.VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1)))
            {
                runtime.TotpFailures.Clear();
                return;
            }

            // This is a sliding window. Failures at 0:00, 1:00, 2:00 and 3:00 plus one at 4:00
            // make five and lock until 9:00. If the fifth comes at 6:00 instead, the 0:00 entry is
            // dropped first and the count is only four.
            runtime.TotpFailures.RemoveAll(failure => now - failure > TotpWindow);
            runtime.TotpFailures.Add(now);
            if (runtime.TotpFailures.Count >= MaxTotpFailures)
            {
                runtime.TotpFailures.Clear();
                runtime.TotpLockedUntil = now + TotpWindow;
                Log(name, "Nach mehreren falschen Einmalcodes ist die Verbindung für fünf Minuten gesperrt.");
                throw TotpLocked();
            }
        }

        // This throw is reached only after a wrong code that did not trigger the lockout.
        throw new VpnException(IpcErrorCode.TotpInvalid, "Der Einmalcode ist nicht korrekt.");
    }

    private static VpnException TotpLocked() => new(IpcErrorCode.TotpLocked,
        "Diese Verbindung ist wegen mehrerer falscher Einmalcodes vorübergehend gesperrt. Bitte versuchen Sie es in einigen Minuten erneut.");

    // ---------- Verbinden und Trennen ----------

    public async Task ConnectAsync(string name, bool fullTunnelIpv4, bool fullTunnelIpv6, bool lockdown,
        string? totpCode, CancellationToken ct)
    {
        Runtime runtime;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            runtime = GetRuntime(name);
            var config = LoadConfig(name);
            var options = LoadOptions(name);
            // The code is checked before the already-running test, so even a no-op connect needs a
            // valid code and counts failures.
            if (options.TotpSecret is not null)
                VerifyCode(name, options.TotpSecret, totpCode);
            if (runtime.State is TunnelState.Starting or TunnelState.Running)
                return;

            // The requested modes become the stored options, which StartAsync later uses for
            // automatic connects.
            options.FullTunnelIpv4 = fullTunnelIpv4;
            options.FullTunnelIpv6 = fullTunnelIpv6;
            options.Lockdown = lockdown;
            SaveOptions(name, options);
            CheckTunnelMode(config, options);

            // The runtime file is derived from the stored configuration, which itself stays
            // unchanged.
            ProtectedStateFiles.WriteAllText(RuntimeConfigPath(name), BuildRuntimeConfig(config, options).ToWgQuick(),
                FileProtection.Private);
            runtime.AutoConnectPending = false;
            SetState(name, TunnelState.Starting, null);
            // The log is cleared for each connect attempt. LastSequence keeps counting, so client
            // cursors stay monotonic.
            lock (runtime)
                runtime.Log.Clear();
            Log(name, "Die Verbindung wird aufgebaut …");
            try
            {
                // Any leftover service under this name is removed first. A result other than
                // NotInstalled or Stopped means it could not be removed, so the connect fails.
                if (_services.Teardown(ServicePrefix + name, StopTimeout) is not (TeardownResult.NotInstalled or TeardownResult.Stopped))
                {
                    throw FailConnect(name, "Ein anderer Dienst mit dem Namen dieser Verbindung läuft bereits. Bitte wenden Sie sich an Ihren Betreuer.");
                }

                _services.Install(ServicePrefix + name, RuntimeConfigPath(name));
                _services.Start(ServicePrefix + name);
            }
            catch (Win32Exception ex) when (PolicyBlockErrors.Contains(ex.NativeErrorCode))
            {
                throw FailConnect(name, "Windows hat den Start der Verbindung blockiert, vermutlich durch eine Sicherheitsrichtlinie oder einen Virenscanner. Ein Neustart des Computers kann helfen.",
                    IpcErrorCode.FileBlocked, ex);
            }
            catch (Win32Exception ex)
            {
                throw FailConnect(name, $"Die Verbindung konnte nicht gestartet werden (Windows-Fehler {ex.NativeErrorCode}).", inner: ex);
            }
        }
        finally
        {
            _gate.Release();
        }

        // The wait happens after the gate is released, so DisconnectAsync and other operations can
        // run during the up to 30-second start.
        await WaitUntilRunningAsync(name, runtime).ConfigureAwait(false);
    }

    /// <summary>
    /// Wartet außerhalb der Sperre, bis der Tunneldienst läuft und der Adapter offen ist; scheitert
    /// der Aufbau dabei, wirft es dessen Fehler.
    /// </summary>
    private async Task WaitUntilRunningAsync(string name, Runtime runtime)
    {
        var deadline = DateTimeOffset.UtcNow + StartTimeout;
        // The loop also ends quietly when another caller changes the state, for example
        // DisconnectAsync setting Stopping.
        while (runtime.State == TunnelState.Starting)
        {
            string? failure = null;
            try
            {
                var state = _services.Query(ServicePrefix + name);
                // A tunnel counts as up only when the service reports Running and the adapter can
                // also be opened.
                if (state == ServiceRunState.Running && AdapterIsOpen(name))
                {
                    runtime.Since = DateTimeOffset.UtcNow;
                    runtime.SessionRxBytes = runtime.SessionTxBytes = 0;
                    SetState(name, TunnelState.Running, null);
                    Log(name, "Die Verbindung steht.");
                    return;
                }

                // A stopped or uninstalled service fails at once; a service still starting fails
                // only after the deadline.
                if (state is ServiceRunState.Stopped or ServiceRunState.NotInstalled)
                    failure = "Der Verbindungsdienst wurde unerwartet beendet.";
                else if (DateTimeOffset.UtcNow > deadline)
                    failure = "Die Verbindung konnte nicht rechtzeitig aufgebaut werden.";
            }
            catch (Exception ex) when (ex is Win32Exception or VpnException)
            {
                // A VpnException keeps its own message; a Win32Exception gets a generic one.
                failure = ex is VpnException vpn ? vpn.Message : "Der Zustand des Verbindungsdienstes ließ sich nicht abfragen.";
            }

            if (failure is not null)
            {
                // The state is checked again under the gate, because a concurrent disconnect may
                // have moved it away from Starting; in that case nothing is thrown.
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (runtime.State == TunnelState.Starting)
                        throw FailConnect(name, failure);
                }
                finally
                {
                    _gate.Release();
                }

                return;
            }

            await Task.Delay(StartPollInterval).ConfigureAwait(false);
        }
    }

    private bool AdapterIsOpen(string name)
    {
        // The adapter is disposed right away; opening it only proves that it exists.
        using var adapter = WireGuardAdapter.TryOpen(AdapterPrefix + name);
        return adapter is not null;
    }

    /// <summary>Räumt nach einem gescheiterten Aufbau auf, meldet den Fehler und liefert ihn für den Aufrufer als Ausnahme.</summary>
    private VpnException FailConnect(string name, string message, IpcErrorCode code = IpcErrorCode.InternalError,
        Exception? inner = null)
    {
        // Teardown happens before the Failed state is set. The exception is returned so callers
        // can write throw FailConnect(...), while the watcher simply discards it.
        TearDown(name);
        SetState(name, TunnelState.Failed, message);
        Log(name, message);
        return new VpnException(code, message, inner);
    }

    public async Task DisconnectAsync(string name, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            name = ResolveName(name);
            var runtime = GetRuntime(name);
            if (runtime.State is not (TunnelState.Starting or TunnelState.Running))
                return;

            SetState(name, TunnelState.Stopping, null);
            Log(name, "Die Verbindung wird getrennt …");
            try
            {
                // The counters are read before teardown, so TearDown can add this session's final
                // bytes to the stored totals.
                ReadSessionStats(name, runtime);
            }
            catch (VpnException)
            {
                // The counters of the last poll stay.
            }

            // The tunnel becomes Stopped only when the service was really removed; otherwise it is
            // set Failed with a restart hint.
            if (TearDown(name))
            {
                SetState(name, TunnelState.Stopped, null);
                Log(name, "Die Verbindung wurde getrennt.");
            }
            else
            {
                const string message = "Die Verbindung ließ sich nicht vollständig trennen. Bitte starten Sie den Computer neu.";
                SetState(name, TunnelState.Failed, message);
                Log(name, message);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Entfernt den Tunneldienst und die Laufzeitdatei und schreibt die Bytes der Sitzung den
    /// Gesamtzählern zu. <c>false</c>, wenn der Dienst nicht entfernt werden konnte.
    /// </summary>
    private bool TearDown(string name)
    {
        var runtime = GetRuntime(name);
        bool removed;
        try
        {
            removed = _services.Teardown(ServicePrefix + name, StopTimeout) is TeardownResult.Stopped or TeardownResult.NotInstalled;
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "Der Tunneldienst für \"{Tunnel}\" ließ sich nicht entfernen.", name);
            removed = false;
        }

        // The runtime file is deleted whether or not the service could be removed.
        File.Delete(RuntimeConfigPath(name));
        // Stored totals of 1000/500 plus session counters of 200/50 are saved as 1200/550. The
        // counters are then zeroed, so a later teardown cannot add the same bytes twice.
        if (runtime.SessionRxBytes > 0 || runtime.SessionTxBytes > 0)
        {
            var options = LoadOptions(name);
            options.TotalRxBytes += runtime.SessionRxBytes;
            options.TotalTxBytes += runtime.SessionTxBytes;
            SaveOptions(name, options);
        }

        runtime.SessionRxBytes = runtime.SessionTxBytes = 0;
        runtime.Since = null;
        return removed;
    }

    /// <summary>Bemerkt Tunneldienste, die sich selbst beendet haben.</summary>
    private void WatchTunnelServices()
    {
        foreach (var (name, runtime) in _runtime)
        {
            // Wait(0) skips a tunnel whose gate is busy instead of blocking the timer thread; a
            // later tick checks it again.
            if (runtime.State != TunnelState.Running || !_gate.Wait(0))
                continue;
            try
            {
                // The state is read again under the gate, because it may have changed between the
                // first test and acquiring the gate.
                if (runtime.State == TunnelState.Running
                    && _services.Query(ServicePrefix + name) != ServiceRunState.Running)
                {
                    FailConnect(name, "Die Verbindung wurde unerwartet beendet.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Der Tunneldienst für \"{Tunnel}\" ließ sich nicht prüfen.", name);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    public Task<TunnelStatus> GetStatusAsync(string name, CancellationToken ct)
    {
        var runtime = GetRuntime(ResolveName(name));
        // The state is read without the gate; Runtime.State is volatile for such reads.
        return Task.FromResult(new TunnelStatus { State = runtime.State, LastError = runtime.LastError, Since = runtime.Since });
    }

    public async Task<TunnelStats> GetStatsAsync(string name, CancellationToken ct)
    {
        name = ResolveName(name);
        var runtime = GetRuntime(name);
        var options = LoadOptions(name);
        var stats = new TunnelStats { TotalRxBytes = options.TotalRxBytes, TotalTxBytes = options.TotalTxBytes };
        // Totals start from the stored values. They gain the current session only while the tunnel
        // runs and its adapter returns stats.
        if (runtime.State != TunnelState.Running || ReadSessionStats(name, runtime) is not { } current)
            return stats;

        stats.Available = true;
        stats.RxBytes = current.Received;
        stats.TxBytes = current.Sent;
        // A stored total of 1000 plus a current session of 200 reports 1200. ReadSessionStats has
        // already copied the 200 into the runtime, so BuildSummary shows the same total.
        stats.TotalRxBytes += current.Received;
        stats.TotalTxBytes += current.Sent;
        stats.LastHandshake = current.LastHandshake;
        // Latency is measured anew on every stats request.
        stats.LatencyMs = await _pinger.MeasureAsync(name, LoadConfig(name), null, ct).ConfigureAwait(false);
        return stats;
    }

    /// <summary>Liest die Zähler des offenen Adapters als Zähler der Sitzung; <c>null</c> ohne Adapter.</summary>
    private static AdapterStats? ReadSessionStats(string name, Runtime runtime)
    {
        using var adapter = WireGuardAdapter.TryOpen(AdapterPrefix + name);
        // Without an adapter or its stats, the runtime counters keep the values from the last
        // successful read.
        if (adapter?.GetStats() is not { } current)
            return null;
        runtime.SessionRxBytes = current.Received;
        runtime.SessionTxBytes = current.Sent;
        return current;
    }

    public Task<LogResponse> GetLogAsync(string name, uint? cursor, CancellationToken ct)
    {
        var runtime = GetRuntime(ResolveName(name));
        lock (runtime)
        {
            // Ein Cursor jenseits des neuesten Eintrags stammt aus einem früheren Dienstlauf.
            if (cursor > runtime.LastSequence)
                cursor = null;
            var lines = runtime.Log.Where(entry => cursor is null || entry.Sequence > cursor).ToList();
            return Task.FromResult(new LogResponse
            {
                Cursor = lines.Count > 0 ? lines[^1].Sequence : cursor,
                Lines = lines.Select(entry => entry.Line).ToList()
            });
        }
    }

    // ---------- Tunnelmodus ----------

    /// <summary>Gesamter Verkehr und Abriegeln brauchen genau eine Gegenstelle mit eigenen Routen; Abriegeln auch DNS-Server.</summary>
    internal static void CheckTunnelMode(WgConfig config, TunnelOptions options)
    {
        // Any of the three modes needs exactly one peer and a configuration that sets its own
        // routes. BuildSummary applies the same rule when it reports LockdownPossible.
        if ((options.FullTunnelIpv4 || options.FullTunnelIpv6 || options.Lockdown)
            && (config.Peers.Count != 1 || config.Interface.TableOff))
        {
            // The message is chosen by peer count; the case for one peer is reached only when
            // Table = off.
            throw VpnException.InvalidConfig(config.Peers.Count switch
            {
                0 => "Für diese Verbindung ist keine Gegenstelle hinterlegt; der gesamte Datenverkehr lässt sich dafür nicht umleiten.",
                1 => "Diese Verbindung setzt selbst keine Routen (Table = off); der gesamte Datenverkehr lässt sich dafür nicht umleiten.",
                _ => "Diese Verbindung nutzt mehrere Gegenstellen; der gesamte Datenverkehr lässt sich dafür nicht umleiten."
            });
        }

        if (options.Lockdown && config.Interface.Dns.Count == 0)
        {
            throw VpnException.InvalidConfig(
                "Diese Verbindung bringt keine eigenen DNS-Server mit. Abgeriegelt ließe sich kein einziger Name mehr auflösen; bitte schalten Sie das Abriegeln aus.");
        }
    }

    /// <summary>
    /// Die Laufzeitkonfiguration: Abriegeln ergänzt <c>0.0.0.0/0</c> und <c>::/0</c>, der gesamte
    /// Verkehr ohne Abriegeln die beiden <c>/1</c>-Hälften; ohne Abriegeln wird jedes <c>/0</c> als
    /// seine zwei Hälften geschrieben, denn nur das Abriegeln darf anderen Verkehr sperren.
    /// </summary>
    internal static WgConfig BuildRuntimeConfig(WgConfig stored, TunnelOptions options)
    {
        // The clone is changed, so the stored configuration keeps its own routes.
        var config = stored.Clone();
        if (config.Peers.Count == 1)
        {
            var allowed = config.Peers[0].AllowedIps;
            // Lockdown adds both full routes itself, so the full-tunnel flags add nothing more
            // when it is on.
            if (options.Lockdown)
                allowed.AddRange(["0.0.0.0/0", "::/0"]);
            if (options.FullTunnelIpv4 && !options.Lockdown)
                allowed.AddRange(["0.0.0.0/1", "128.0.0.0/1"]);
            if (options.FullTunnelIpv6 && !options.Lockdown)
                allowed.AddRange(["::/1", "8000::/1"]);
        }

        foreach (var peer in config.Peers)
        {
            var routes = peer.AllowedIps.SelectMany(route =>
                !options.Lockdown && WgConfig.TryParseCidr(route, out var address, out var bits) && bits == 0
                    ? address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        ? ["0.0.0.0/1", "128.0.0.0/1"]
                        : new[] { "::/1", "8000::/1" }
                    : [route]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            peer.AllowedIps.Clear();
            peer.AllowedIps.AddRange(routes);
        }

        return config;
    }

    // ---------- Deinstallation ----------

    /// <summary>
    /// Entfernt für die Deinstallation die Tunneldienste dieser Anwendung, die Laufzeitdateien und
    /// die gespeicherten Tunnel; liefert die Bereiche, deren Bereinigung fehlschlug.
    /// </summary>
    internal static CleanupFailures Cleanup(string dataRoot, ServiceController services)
    {
        var failures = CleanupFailures.None;
        var tunnels = Path.Combine(dataRoot, "tunnels");
        var runtime = Path.Combine(dataRoot, "runtime");
        // Names come from the stored configurations and from runtime files with the prefix cut
        // off. A runtime file for "Home" therefore yields "Home", so the service is still removed
        // even when its stored configuration is gone.
        var names = Names(tunnels, "*.conf")
            .Concat(Names(runtime, AdapterPrefix + "*.conf").Select(adapter => adapter[AdapterPrefix.Length..]))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            try
            {
                // A failure only sets a flag, and the loop goes on with the remaining tunnels.
                if (services.Teardown(ServicePrefix + name, StopTimeout) is not (TeardownResult.Stopped or TeardownResult.NotInstalled))
                    failures |= CleanupFailures.TunnelServices;
            }
            catch (Win32Exception)
            {
                failures |= CleanupFailures.TunnelServices;
            }
        }

        // Both directories are deleted even after teardown failures, and each area sets its own
        // flag.
        failures |= DeleteDirectory(runtime, CleanupFailures.RuntimeFiles);
        failures |= DeleteDirectory(tunnels, CleanupFailures.ConfigStore);
        return failures;

        // A missing directory yields no names instead of throwing.
        static IEnumerable<string> Names(string directory, string pattern) => Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, pattern).Select(Path.GetFileNameWithoutExtension).OfType<string>()
            : [];

        static CleanupFailures DeleteDirectory(string directory, CleanupFailures area)
        {
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
                return CleanupFailures.None;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return area;
            }
        }
    }

    // ---------- Speicher ----------

    private TunnelSummary BuildSummary(string name, WgConfig config, TunnelOptions options)
    {
        var runtime = GetRuntime(name);
        var singlePeerWithRoutes = config.Peers.Count == 1 && !config.Interface.TableOff;
        return new TunnelSummary
        {
            Name = name,
            State = runtime.State,
            Endpoint = config.Peers.FirstOrDefault()?.Endpoint,
            PeerCount = config.Peers.Count,
            RoutesAllIpv4 = config.RoutesAllIPv4,
            RoutesAllIpv6 = config.RoutesAllIPv6,
            RoutingTableOff = config.Interface.TableOff,
            HasDns = config.Interface.Dns.Count > 0,
            LockdownPossible = singlePeerWithRoutes && config.Interface.Dns.Count > 0,
            FullTunnelIpv4 = options.FullTunnelIpv4,
            FullTunnelIpv6 = options.FullTunnelIpv6,
            Lockdown = options.Lockdown,
            AutoConnect = options.AutoConnect,
            AutoConnectPending = runtime.AutoConnectPending,
            TotpEnabled = options.TotpSecret is not null,
            LocalNetworkConflict = _inspector.DescribeConflict(config),
            TotalRxBytes = options.TotalRxBytes + runtime.SessionRxBytes,
            TotalTxBytes = options.TotalTxBytes + runtime.SessionTxBytes
        };
    }

    /// <summary>Die ersten 8 Byte von SHA-256 über den Schlüssel, z. B. <c>3F:A2:…</c>.</summary>
    private static string? Fingerprint(string? key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        // The key is Base64-decoded and hashed, and the first eight bytes are written as eight hex
        // pairs joined by colons, 23 characters in all.
        return string.Join(':', SHA256.HashData(Convert.FromBase64String(key)).Take(8).Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// The .conf files alone decide which tunnels exist; the directory is enumerated anew on every
    /// call.
    /// </summary>
    private IEnumerable<string> ListNames() =>
        Directory.EnumerateFiles(_tunnelsDirectory, "*.conf").Select(Path.GetFileNameWithoutExtension).OfType<string>();

    /// <summary>Der gespeicherte Name zu <paramref name="name"/>, ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    private string ResolveName(string name) =>
        ListNames().FirstOrDefault(stored => string.Equals(stored, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new VpnException(IpcErrorCode.NotFound, $"Die Verbindung „{name}“ wurde nicht gefunden.");

    /// <summary>
    /// 1–28 Zeichen aus <c>A–Z a–z 0–9 _ = + . -</c>; andere Zeichen entfallen, ohne Rest heißt der
    /// Tunnel „Verbindung“, ein vergebener Name erhält <c>-2</c>, <c>-3</c> …
    /// </summary>
    private string UniqueName(string? desired)
    {
        // Characters outside the ASCII set are dropped. Non-ASCII letters, spaces and punctuation
        // such as "!" all vanish, so "Home Net!" becomes "HomeNet".
        var cleaned = new string((desired ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '=' or '+' or '.' or '-').ToArray());
        if (cleaned.Length == 0)
            cleaned = "Verbindung";
        cleaned = cleaned[..Math.Min(cleaned.Length, MaxNameLength)];
        var taken = ListNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = cleaned;
        // When "Verbindung" is taken, the loop tries "Verbindung-2", then "Verbindung-3". A
        // 28-character name is cut to 26 characters before "-2" is appended.
        for (var number = 2; taken.Contains(candidate); number++)
        {
            var suffix = "-" + number;
            candidate = cleaned[..Math.Min(cleaned.Length, MaxNameLength - suffix.Length)] + suffix;
        }

        return candidate;
    }

    private string ConfigPath(string name) => Path.Combine(_tunnelsDirectory, name + ".conf");

    private string OptionsPath(string name) => Path.Combine(_tunnelsDirectory, name + ".json");

    private string RuntimeConfigPath(string name) => Path.Combine(_runtimeDirectory, AdapterPrefix + name + ".conf");

    private WgConfig LoadConfig(string name) => WgConfig.Parse(File.ReadAllText(ConfigPath(name)));

    private void SaveConfig(string name, WgConfig config) =>
        ProtectedStateFiles.WriteAllText(ConfigPath(name), config.ToWgQuick(), FileProtection.Private);

    private TunnelOptions LoadOptions(string name)
    {
        var path = OptionsPath(name);
        // A missing file or a JSON null yields default options: all flags off and zero totals.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<TunnelOptions>(File.ReadAllText(path), JsonOptions) ?? new TunnelOptions()
            : new TunnelOptions();
    }

    private void SaveOptions(string name, TunnelOptions options) =>
        ProtectedStateFiles.WriteAllText(OptionsPath(name), JsonSerializer.Serialize(options, JsonOptions), FileProtection.Private);

    /// <summary>
    /// An entry is created on first use, so even a status query leaves a Stopped entry behind.
    /// </summary>
    private Runtime GetRuntime(string name) => _runtime.GetOrAdd(name, _ => new Runtime());

    private void SetState(string name, TunnelState state, string? lastError)
    {
        var runtime = GetRuntime(name);
        // The state is stored before StateChanged is raised. The event runs on the caller's
        // thread, possibly while that caller holds the gate.
        runtime.State = state;
        runtime.LastError = lastError;
        StateChanged?.Invoke(this, new TunnelStateChangedEvent { Name = name, State = state, LastError = lastError });
    }

    private void Log(string name, string text)
    {
        var runtime = GetRuntime(name);
        lock (runtime)
        {
            // Sequence numbers start at 1. When a 401st entry is added, the oldest is removed, so
            // 400 are kept.
            runtime.Log.Add((++runtime.LastSequence, new LogLine { Timestamp = DateTimeOffset.UtcNow, Text = text }));
            if (runtime.Log.Count > MaxLogEntries)
                runtime.Log.RemoveRange(0, runtime.Log.Count - MaxLogEntries);
        }
    }

    /// <summary>Die gespeicherten Optionen eines Tunnels (<c>tunnels/&lt;Name&gt;.json</c>).</summary>
    internal sealed class TunnelOptions
    {
        public bool FullTunnelIpv4 { get; set; }
        public bool FullTunnelIpv6 { get; set; }
        public bool Lockdown { get; set; }
        public bool AutoConnect { get; set; }
        public string? TotpSecret { get; set; }
        public long TotalRxBytes { get; set; }
        public long TotalTxBytes { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }

    /// <summary>Was der Dienst zu einem Tunnel nur im Speicher hält.</summary>
    private sealed class Runtime
    {
        /// <summary>
        /// State is volatile because WaitUntilRunningAsync, the watcher and the status reads check
        /// it without holding the gate.
        /// </summary>
        public volatile TunnelState State = TunnelState.Stopped;
        public string? LastError;
        public DateTimeOffset? Since;
        public long SessionRxBytes;
        public long SessionTxBytes;
        public bool AutoConnectPending;
        /// <summary>
        /// TotpFailures, TotpLockedUntil, Log and LastSequence are guarded by a lock on this
        /// Runtime instance.
        /// </summary>
        public readonly List<DateTimeOffset> TotpFailures = [];
        public DateTimeOffset TotpLockedUntil;
        public readonly List<(uint Sequence, LogLine Line)> Log = [];
        /// <summary>
        /// LastSequence is never reset during one service run, not even when ConnectAsync clears
        /// the log, so log cursors keep increasing.
        /// </summary>
        public uint LastSequence;
    }

    private sealed record PendingTotpSetup(string Name, string Secret, DateTimeOffset Expires);
}
