using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using ObmeZa.Service;
using ObmeZa.Shared;
using StreamJsonRpc;

namespace ObmeZa.App.Services;

/// <summary>
/// The App's connection to the SolteVan service over the named pipe (JSON-RPC). Errors of the
/// service arrive as <see cref="VpnException"/>; events are raised on the synchronization context
/// captured in <see cref="StartAsync"/>. When the pipe drops, the service reconnects by itself every
/// few seconds.
/// </summary>
public sealed class VpnConnectionService : IUpdatePreparationGateway, IDisposable
{
    public const string DefaultPipeName = "SolteVan";

    private const string NotReachableText =
        "Der SolteVan-Dienst ist nicht erreichbar. Bitte starten Sie den Dienst oder installieren Sie die Anwendung erneut.";

    /// <summary>
    /// This bounds each pipe connect attempt. An unreachable service answers false after 2 s
    /// instead of hanging.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(3);

    private readonly string _pipeName;
    /// <summary>
    /// Only one connect runs at a time, so StartAsync, RetryAsync and the reconnect loop never open
    /// two pipes.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly CancellationTokenSource _disposal = new();
    private SynchronizationContext? _context;
    private JsonRpc? _rpc;
    private ITunnelManager? _manager;
    /// <summary>
    /// This flag is written by the reconnect task and read from caller threads.
    /// </summary>
    private volatile bool _reconnecting;

    public VpnConnectionService(string pipeName = DefaultPipeName)
    {
        _pipeName = pipeName;
    }

    public event EventHandler? AvailabilityChanged;

    public event EventHandler<TunnelStateChangedEvent>? TunnelStateChanged;

    public event EventHandler? TunnelsChanged;

    /// <summary>
    /// _manager is set only after the capability probe succeeded and is cleared first on
    /// disconnect.
    /// </summary>
    public bool IsAvailable => _manager is not null;

    public bool IsUpdateStagingSupported { get; private set; }

    /// <summary>Connects for the first time; <c>false</c> when the service cannot be reached.</summary>
    public Task<bool> StartAsync()
    {
        // StartAsync must be called on the UI thread for the events to arrive there. Without a
        // context, Post runs handlers on the RPC thread.
        _context = SynchronizationContext.Current;
        return ConnectAsync(false);
    }

    public Task<bool> RetryAsync() => ConnectAsync(false);

    public Task<IReadOnlyList<TunnelSummary>> ListTunnelsAsync(CancellationToken ct = default) =>
        CallAsync(manager => manager.ListAsync(ct));

    public Task<TunnelDetail> GetTunnelAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => manager.GetAsync(name, ct));

    public Task<TunnelSummary> AddTunnelAsync(string configText, string? name, CancellationToken ct = default) =>
        CallAsync(manager => manager.AddAsync(configText, name, ct));

    public Task<TunnelSummary> ImportEncryptedAsync(string containerText, string password, string? name, CancellationToken ct = default) =>
        CallAsync(manager => manager.ImportEncryptedAsync(containerText, password, name, ct));

    public Task<TunnelSummary> UpdateTunnelAsync(string name, string configText, CancellationToken ct = default) =>
        CallAsync(manager => manager.UpdateAsync(name, configText, ct));

    public Task DeleteTunnelAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.DeleteAsync(name, ct)));

    public Task ConnectTunnelAsync(string name, bool fullTunnelIpv4, bool fullTunnelIpv6, bool lockdown, string? totpCode,
        CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.ConnectAsync(name, fullTunnelIpv4, fullTunnelIpv6, lockdown, totpCode, ct)));

    public Task DisconnectTunnelAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.DisconnectAsync(name, ct)));

    public Task<TotpSetupResponse> BeginTotpSetupAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => manager.BeginTotpSetupAsync(name, ct));

    public Task ConfirmTotpSetupAsync(string name, string code, string setupId, CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.ConfirmTotpSetupAsync(name, code, setupId, ct)));

    public Task DisableTotpAsync(string name, string code, CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.DisableTotpAsync(name, code, ct)));

    public Task<TunnelStatus> GetStatusAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => manager.GetStatusAsync(name, ct));

    public Task<TunnelStats> GetStatsAsync(string name, CancellationToken ct = default) =>
        CallAsync(manager => manager.GetStatsAsync(name, ct));

    public Task<LogResponse> GetLogAsync(string name, uint? cursor, CancellationToken ct = default) =>
        CallAsync(manager => manager.GetLogAsync(name, cursor, ct));

    public Task SetOptionsAsync(string name, bool? fullTunnelIpv4, bool? fullTunnelIpv6, bool? lockdown, bool? autoConnect,
        CancellationToken ct = default) =>
        CallAsync(manager => Done(manager.SetOptionsAsync(name, fullTunnelIpv4, fullTunnelIpv6, lockdown, autoConnect, ct)));

    /// <summary>
    /// These calls are not part of ITunnelManager, so they go by method name over the raw
    /// connection. CallAsync still gives the same error when the service is unreachable.
    /// </summary>
    public Task<UpdatePreparationStatus> PrepareUpdateAsync(string expectedVersion, CancellationToken ct) =>
        CallAsync(_ => _rpc!.InvokeWithCancellationAsync<UpdatePreparationStatus>("PrepareUpdateAsync", [expectedVersion], ct));

    public Task<UpdatePreparationStatus> GetUpdatePreparationAsync(CancellationToken ct) =>
        CallAsync(_ => _rpc!.InvokeWithCancellationAsync<UpdatePreparationStatus>("GetUpdatePreparationAsync", [], ct));

    public void Dispose()
    {
        // Cancel comes first, so a pending connect or reconnect delay stops before the connection
        // is disposed.
        _disposal.Cancel();
        _rpc?.Dispose();
    }

    /// <param name="announce">From the reconnect loop: raise AvailabilityChanged on success.</param>
    private async Task<bool> ConnectAsync(bool announce)
    {
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is checked again under the gate, because another caller may have connected
            // while this one waited.
            if (IsAvailable || _disposal.IsCancellationRequested)
                return IsAvailable;

            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // The timeout is in milliseconds: 2000.
                await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, _disposal.Token).ConfigureAwait(false);
                // A foreign owner throws VpnException. The filter below does not match it, so the
                // pipe is disposed and the error reaches the caller, which also ends the reconnect
                // loop.
                if (OperatingSystem.IsWindows())
                    CheckOwner(pipe);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                // When called from the loop, the loop itself retries, so it is not scheduled a
                // second time.
                if (!announce)
                    ScheduleReconnect();
                return false;
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            var rpc = new JsonRpc(pipe);
            var manager = rpc.Attach<ITunnelManager>();
            // Handlers are attached before StartListening, so no notification from the service is
            // missed.
            manager.StateChanged += (_, e) => Post(() => TunnelStateChanged?.Invoke(this, e));
            manager.TunnelsChanged += (_, _) => Post(() => TunnelsChanged?.Invoke(this, EventArgs.Empty));
            rpc.Disconnected += OnDisconnected;
            rpc.StartListening();
            try
            {
                // Any failure of this probe counts as "not reachable" and drops the fresh
                // connection.
                IsUpdateStagingSupported = await rpc.InvokeAsync<bool>("IsUpdateStagingSupportedAsync").ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ConnectionLostException or RemoteInvocationException)
            {
                rpc.Dispose();
                if (!announce)
                    ScheduleReconnect();
                return false;
            }

            // _rpc and _manager are published only now. IsAvailable turns true here.
            _rpc = rpc;
            _manager = manager;
            if (announce)
                Post(() => AvailabilityChanged?.Invoke(this, EventArgs.Empty));
            return true;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private void OnDisconnected(object? sender, JsonRpcDisconnectedEventArgs e)
    {
        // Disconnects of a connection that has already been replaced or dropped are ignored.
        if (_rpc is not { } rpc || !ReferenceEquals(sender, rpc))
            return;
        // _manager is cleared before disposal, so new calls fail fast with the "not reachable"
        // text.
        _manager = null;
        _rpc = null;
        rpc.Dispose();
        Post(() => AvailabilityChanged?.Invoke(this, EventArgs.Empty));
        ScheduleReconnect();
    }

    /// <summary>Tries again every few seconds until the service answers; one loop at a time.</summary>
    private void ScheduleReconnect()
    {
        if (_reconnecting || _disposal.IsCancellationRequested)
            return;
        _reconnecting = true;
        _ = Task.Run(async () =>
        {
            try
            {
                do
                {
                    // The first attempt waits a full interval. On disposal, Delay throws and ends
                    // the loop.
                    await Task.Delay(ReconnectInterval, _disposal.Token).ConfigureAwait(false);
                }
                while (!await ConnectAsync(true).ConfigureAwait(false));
            }
            catch (Exception)
            {
                // Disposed, or an untrusted pipe owner: the user retries by hand.
            }
            finally
            {
                _reconnecting = false;
            }
        });
    }

    /// <summary>The pipe must belong to SYSTEM or the Administrators, as the service's does.</summary>
    [SupportedOSPlatform("windows")]
    private static void CheckOwner(NamedPipeClientStream pipe)
    {
        // This is the owner of the server end of the pipe, not of this client.
        var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is null
            || !(owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
        {
            throw new VpnException(IpcErrorCode.ServiceUntrusted,
                "Hinter der Verbindung zum Dienst steht nicht der SolteVan-Dienst. Aus Sicherheitsgründen wird sie nicht verwendet; bitte wenden Sie sich an Ihren Betreuer.");
        }
    }

    private async Task<T> CallAsync<T>(Func<ITunnelManager, Task<T>> call)
    {
        // Without a connection, nothing is sent; the caller gets the "not reachable" error at
        // once.
        var manager = _manager ?? throw new VpnException(IpcErrorCode.InternalError, NotReachableText);
        try
        {
            return await call(manager).ConfigureAwait(false);
        }
        catch (RemoteInvocationException ex)
        {
            // The service sends IpcErrorCode values as JSON-RPC error codes (see PipeServer), so
            // the cast restores them.
            throw new VpnException((IpcErrorCode)ex.ErrorCode, ex.Message, ex);
        }
        catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException)
        {
            // The connection dropped during the call; this is reported like an unreachable
            // service.
            throw new VpnException(IpcErrorCode.InternalError, NotReachableText, ex);
        }
    }

    /// <summary>
    /// This turns a plain Task into Task&lt;bool&gt;, so all calls go through the one generic
    /// CallAsync.
    /// </summary>
    private static async Task<bool> Done(Task task)
    {
        await task.ConfigureAwait(false);
        return true;
    }

    private void Post(Action action)
    {
        // Without a captured context, the handler runs synchronously on the raising thread.
        if (_context is null)
            action();
        else
            _context.Post(_ => action(), null);
    }
}
