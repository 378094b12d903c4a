using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObmeZa.Service.Updates;
using ObmeZa.Shared;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace ObmeZa.Service.Ipc;

/// <summary>
/// Bedient jede Verbindung der benannten Pipe mit JSON-RPC: Ziel sind der eine
/// <see cref="TunnelManager"/> (seine Ereignisse gehen an alle Clients) und die
/// Aktualisierungsvorbereitung.
/// </summary>
internal sealed class PipeServer(string pipeName, TunnelManager manager, UpdatePreparer preparer, ILogger<PipeServer> logger)
    : BackgroundService
{
    public const string DefaultPipeName = "SolteVan";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Der Dienst wartet auf der Pipe \"{Pipe}\".", pipeName);
        // Each client gets its own pipe instance. A new one is created as soon as the previous one
        // is taken.
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On stop, only the waiting instance is closed. Connections already being served
                // are not cancelled here.
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }

            // The connection is not awaited, so the loop goes straight back to waiting and clients
            // are served side by side.
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe.ConfigureAwait(false))
        {
            // Declared inside the await using, so the RPC is disposed before the pipe.
            using var rpc = new ServiceJsonRpc(pipe, logger);
            // Only the contract is reachable, not the manager's host or disposal methods.
            rpc.AddLocalRpcTarget<ITunnelManager>(manager, new JsonRpcTargetOptions { NotifyClientOfEvents = true });
            // The preparer raises no events to clients.
            rpc.AddLocalRpcTarget(preparer, new JsonRpcTargetOptions { NotifyClientOfEvents = false });
            rpc.StartListening();
            try
            {
                // Completion ends when the client disconnects. Faults here only mean a dropped
                // connection.
                await rpc.Completion.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Eine Pipe-Verbindung wurde beendet.");
            }
        }
    }

    /// <summary>Unter Windows dürfen SYSTEM und Administratoren alles, angemeldete Benutzer lesen und schreiben.</summary>
    private NamedPipeServerStream CreatePipe()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        // Outside Windows the pipe gets no access rules.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // ReadWrite leaves out instance creation and permission changes. Signed-in users can talk
        // to the service but cannot open server ends under this name.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Both buffer sizes of 0 leave them to the system.
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    /// <summary>
    /// Eine <see cref="VpnException"/> geht als Fehlercode und deutscher Text hinaus, jede andere
    /// Ausnahme als InternalError mit allgemeinem Text; Einzelheiten bleiben im Dienst.
    /// </summary>
    private sealed class ServiceJsonRpc(Stream stream, ILogger logger) : JsonRpc(stream)
    {
        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            // Reflection and task wrappers are unwrapped, so a VpnException thrown inside a target
            // method is still recognised.
            while (exception is TargetInvocationException or AggregateException && exception.InnerException is { } inner)
                exception = inner;
            if (exception is VpnException vpn)
                return new JsonRpcError.ErrorDetail { Code = (JsonRpcErrorCode)(int)vpn.Code, Message = vpn.Message };

            // The details of unexpected errors are logged only here; the client gets the general
            // text.
            logger.LogError(exception, "Fehler bei \"{Method}\".", request.Method);
            return new JsonRpcError.ErrorDetail
            {
                Code = (JsonRpcErrorCode)(int)IpcErrorCode.InternalError,
                Message = "Im SolteVan-Dienst ist ein unerwarteter Fehler aufgetreten. Bitte versuchen Sie es erneut."
            };
        }
    }
}
