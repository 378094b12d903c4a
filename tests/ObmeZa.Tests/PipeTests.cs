using System.Diagnostics;
using ObmeZa.App.Services;
using ObmeZa.Shared;
using OtpNet;

namespace ObmeZa.Tests;

/// <summary>The App's VpnConnectionService against the service program started as the README starts it.</summary>
public class PipeTests : IDisposable
{
    private readonly string _dataRoot = TestData.TempDirectory();
    /// <summary>
    /// A per-test pipe name keeps parallel service instances from answering each other.
    /// </summary>
    private readonly string _pipeName = "ObmeZaTest" + Guid.NewGuid().ToString("N")[..8];
    private Process? _service;

    public void Dispose() => StopService();

    private void StartService()
    {
        // The data root and pipe name are passed as command-line configuration, so each test gets
        // its own service.
        var start = new ProcessStartInfo(ObmeZa.Service.Program.TunnelServiceExecutable)
        {
            ArgumentList = { "--ObmeZa:DataRoot=" + _dataRoot, "--ObmeZa:PipeName=" + _pipeName },
            RedirectStandardOutput = true
        };
        _service = Process.Start(start)!;
        // Output is read asynchronously so a full redirect buffer cannot block the service.
        _service.BeginOutputReadLine();
    }

    private void StopService()
    {
        // Kill(true) ends the whole process tree.
        _service?.Kill(true);
        _service?.WaitForExit();
    }

    private async Task<VpnConnectionService> ConnectAsync()
    {
        StartService();
        var client = new VpnConnectionService(_pipeName);
        // Retries up to 50 times at 100 ms while the freshly started service opens its pipe.
        for (var i = 0; i < 50 && !await client.StartAsync(); i++)
            await Task.Delay(100);
        Assert.True(client.IsAvailable);
        return client;
    }

    [Fact]
    public async Task Client_ManagesATunnelOverThePipe()
    {
        using var client = await ConnectAsync();
        var changed = new SemaphoreSlim(0);
        client.TunnelsChanged += (_, _) => changed.Release();

        var added = await client.AddTunnelAsync(TestData.Config(), "Pipe");
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("Pipe", Assert.Single(await client.ListTunnelsAsync()).Name);

        await client.UpdateTunnelAsync(added.Name, TestData.Config("10.9.0.0/24").Replace(TestData.Key(2), "(unverändert)"));
        Assert.Equal(["10.9.0.0/24"], (await client.GetTunnelAsync("Pipe")).Peers[0].AllowedIps);

        var setup = await client.BeginTotpSetupAsync("Pipe");
        await client.ConfirmTotpSetupAsync("Pipe", new Totp(Base32Encoding.ToBytes(setup.Secret)).ComputeTotp(), setup.SetupId);
        Assert.True(Assert.Single(await client.ListTunnelsAsync()).TotpEnabled);

        await client.DeleteTunnelAsync("Pipe");
        Assert.Empty(await client.ListTunnelsAsync());
        // The service as started here reports update staging as unsupported.
        Assert.False(client.IsUpdateStagingSupported);
    }

    [Fact]
    public async Task TunnelView_LetsAFullTunnelTheConfigurationCannotCarryBeTurnedOff()
    {
        using var client = await ConnectAsync();
        await client.AddTunnelAsync(TestData.Config("0.0.0.0/0"), "Voll");
        await client.SetOptionsAsync("Voll", true, null, null, null);
        // "Table = off" leaves a full-tunnel flag the configuration can no longer carry. The view
        // must still let it be turned off.
        await client.UpdateTunnelAsync("Voll", TestData.Config("0.0.0.0/0", "Table = off"));
        var errors = new List<Exception>();
        var tunnel = new ObmeZa.App.ViewModels.TunnelViewModel(client, Assert.Single(await client.ListTunnelsAsync()), errors.Add);

        Assert.True(tunnel.CanEditFullTunnelIpv4);
        tunnel.FullTunnelIpv4Display = false;
        // The setter applies the change asynchronously, so the list is polled until the flag
        // clears.
        for (var i = 0; i < 50 && Assert.Single(await client.ListTunnelsAsync()).FullTunnelIpv4; i++)
            await Task.Delay(100);
        Assert.False(Assert.Single(await client.ListTunnelsAsync()).FullTunnelIpv4);
        Assert.Empty(errors);
    }

    [Fact]
    public async Task Client_GetsTheServicesErrorCodeAndMessage()
    {
        using var client = await ConnectAsync();

        var invalid = await Assert.ThrowsAsync<VpnException>(() => client.AddTunnelAsync("kein Inhalt", null));
        var missing = await Assert.ThrowsAsync<VpnException>(() => client.GetTunnelAsync("fehlt"));

        Assert.Equal(IpcErrorCode.InvalidConfig, invalid.Code);
        Assert.Equal("Die Konfiguration enthält keinen [Interface]-Abschnitt.", invalid.Message);
        Assert.Equal(IpcErrorCode.NotFound, missing.Code);
        Assert.Equal("Die Verbindung „fehlt“ wurde nicht gefunden.", missing.Message);
    }

    [Fact]
    public async Task Pipe_OffersOnlyTheContractNotTheHostsMethods()
    {
        using var client = await ConnectAsync();
        // A raw JSON-RPC connection bypasses the client to see exactly which methods the pipe
        // exposes.
        await using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", _pipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var rpc = StreamJsonRpc.JsonRpc.Attach(pipe);

        // Host lifecycle methods must not be callable over the pipe.
        foreach (var method in new[] { "StopAsync", "Dispose" })
            await Assert.ThrowsAsync<StreamJsonRpc.RemoteMethodNotFoundException>(() => rpc.InvokeAsync(method));
        Assert.Empty(await rpc.InvokeAsync<List<TunnelSummary>>("ListAsync"));
    }

    [Fact]
    public async Task Client_ReconnectsWhenTheServiceComesBack()
    {
        using var client = await ConnectAsync();
        var availability = new SemaphoreSlim(0);
        client.AvailabilityChanged += (_, _) => availability.Release();

        // Stopping the service must raise AvailabilityChanged and make further calls fail with
        // InternalError.
        StopService();
        Assert.True(await availability.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(client.IsAvailable);
        Assert.Equal(IpcErrorCode.InternalError, (await Assert.ThrowsAsync<VpnException>(() => client.ListTunnelsAsync())).Code);

        StartService();
        // The client reconnects on its own, so this wait is longer than the one for the
        // disconnect.
        Assert.True(await availability.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.True(client.IsAvailable);
        Assert.Empty(await client.ListTunnelsAsync());
    }
}
