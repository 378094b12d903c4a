/*
 * Chooses one of three modes from the command line. With exactly two arguments, the first being
 * /tunnelservice, it runs a single tunnel service through a native call and exits with 0 or 1.
 * With /cleanup anywhere, it tears down the tunnel services and deletes stored data, then exits
 * with the cleanup failure flags. Otherwise it builds a generic host that runs as a Windows
 * service. The data root comes from ObmeZa:DataRoot or a folder under common application data, and
 * one ServiceController is shared by the cleanup path and the TunnelManager.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObmeZa.Service.Interop;
using ObmeZa.Service.Ipc;
using ObmeZa.Service.Net;
using ObmeZa.Service.Updates;
using ObmeZa.Shared.Updates;

namespace ObmeZa.Service;

/// <summary>
/// Der SolteVan-Dienst. Ohne Argumente der Windows-Dienst (außerhalb von Windows ein
/// Konsolenprogramm); mit <c>/tunnelservice &lt;Konfiguration&gt;</c> der Prozess eines einzelnen
/// Tunneldienstes; mit <c>/cleanup</c> die Bereinigung für die Deinstallation.
/// </summary>
public static class Program
{
    /// <summary>Das Programm, das die Tunneldienste ausführen.</summary>
    internal static string TunnelServiceExecutable =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ObmeZa.Service.exe" : "ObmeZa.Service");

    public static int Main(string[] args)
    {
        // This check runs before any host or configuration is built, so a tunnel service process
        // stays minimal. The switch is matched ignoring case, and only when exactly two arguments
        // are given.
        if (args.Length == 2 && string.Equals(args[0], "/tunnelservice", StringComparison.OrdinalIgnoreCase))
            return NativeMethods.WireGuardTunnelService(args[1]) ? 0 : 1;

        var cleanup = args.Contains("/cleanup", StringComparer.OrdinalIgnoreCase);
        // The /cleanup switch is removed before the arguments reach the host builder. The
        // remaining arguments still feed the command-line configuration, for example a different
        // ObmeZa:DataRoot.
        var builder = Host.CreateApplicationBuilder(args.Where(arg => !arg.Equals("/cleanup", StringComparison.OrdinalIgnoreCase)).ToArray());
        // The pattern only matches a non-empty string, so a missing or empty setting falls back to
        // the default folder.
        var dataRoot = builder.Configuration["ObmeZa:DataRoot"] is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolteVan");
        var services = new ServiceController(TunnelServiceExecutable);
        // Cleanup returns before any service is registered, but after configuration is read, so a
        // configured data root is honoured. The combined failure flags become the process exit
        // code.
        if (cleanup)
            return (int)TunnelManager.Cleanup(dataRoot, services);

        builder.Services.AddWindowsService(options => options.ServiceName = "SolteVan");
        builder.Services.AddSingleton<LocalNetworkInspector>();
        builder.Services.AddSingleton<GatewayPinger>();
        // The data root and the shared ServiceController are passed in explicitly because they are
        // not registered in the container. The singleton is the same instance that the hosted
        // service and the pipe server receive.
        builder.Services.AddSingleton(provider => new TunnelManager(dataRoot, services,
            provider.GetRequiredService<LocalNetworkInspector>(), provider.GetRequiredService<GatewayPinger>(),
            provider.GetRequiredService<ILogger<TunnelManager>>()));
        // Resolving the registered singleton keeps a single TunnelManager; registering the type as
        // a hosted service directly would construct a separate instance.
        builder.Services.AddHostedService(provider => provider.GetRequiredService<TunnelManager>());
        builder.Services.AddSingleton(_ => new UpdatePreparer(dataRoot,
            new UpdateManifestVerifier(UpdateTrustPolicy.Production, null), null));
        // An empty or missing ObmeZa:PipeName falls back to PipeServer.DefaultPipeName.
        builder.Services.AddHostedService(provider => new PipeServer(
            builder.Configuration["ObmeZa:PipeName"] is { Length: > 0 } pipeName ? pipeName : PipeServer.DefaultPipeName,
            provider.GetRequiredService<TunnelManager>(), provider.GetRequiredService<UpdatePreparer>(),
            provider.GetRequiredService<ILogger<PipeServer>>()));
        // Run blocks until the host shuts down, and only then does the method return 0.
        builder.Build().Run();
        return 0;
    }
}
