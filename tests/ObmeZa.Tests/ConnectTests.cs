using ObmeZa.Shared;
using OtpNet;

namespace ObmeZa.Tests;

public class ConnectTests : IDisposable
{
    /// <summary>
    /// The environment variable overrides the default stub directory when it is set and not empty.
    /// </summary>
    private static readonly string HostStubDirectory =
        Environment.GetEnvironmentVariable("OBMEZA_HOST_STUB_DIR") is { Length: > 0 } dir ? dir : "/tmp/obmeza-host-stub";

    private readonly ManagerFixture _fixture = new();
    /// <summary>
    /// A random 12-character hex suffix keeps tunnel and service names apart between tests sharing
    /// the host stub.
    /// </summary>
    private readonly string _name = "T" + Guid.NewGuid().ToString("N")[..12];

    private ObmeZa.Service.TunnelManager Manager => _fixture.Manager;

    public void Dispose()
    {
        try
        {
            // Disconnecting first keeps a tunnel process from outliving the test. Errors are
            // ignored because the test may already have stopped or removed the tunnel.
            Manager.DisconnectAsync(_name, default).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Not connected, or the test removed the store.
        }

        _fixture.Dispose();
    }

    private string RuntimeFile => Path.Combine(_fixture.DataRoot, "runtime", "ELS-" + _name + ".conf");

    /// <summary>
    /// The pid file exists only while the stubbed tunnel service runs, and it holds that process's
    /// id.
    /// </summary>
    private int? TunnelProcessId =>
        File.Exists(Path.Combine(HostStubDirectory, "services", "WireGuardTunnel$ELS-" + _name + ".pid"))
            ? int.Parse(File.ReadAllText(Path.Combine(HostStubDirectory, "services", "WireGuardTunnel$ELS-" + _name + ".pid")))
            : null;

    [Fact]
    public async Task Connect_RunsTheTunnelServiceUntilDisconnect()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        var states = new List<TunnelState>();
        // The handler filters by tunnel name. It locks the list because events can arrive on other
        // threads.
        Manager.StateChanged += (_, e) => { if (e.Name == _name) lock (states) states.Add(e.State); };

        await Manager.ConnectAsync(_name, false, false, false, null, default);
        var status = await Manager.GetStatusAsync(_name, default);
        var stats = await Manager.GetStatsAsync(_name, default);
        var pid = TunnelProcessId;

        Assert.Equal(TunnelState.Running, status.State);
        Assert.NotNull(status.Since);
        Assert.True(stats.Available);
        Assert.NotNull(pid);
        Assert.True(Directory.Exists($"/proc/{pid}"));

        await Manager.DisconnectAsync(_name, default);

        Assert.Equal(TunnelState.Stopped, (await Manager.GetStatusAsync(_name, default)).State);
        Assert.False((await Manager.GetStatsAsync(_name, default)).Available);
        Assert.False(File.Exists(RuntimeFile));
        Assert.Null(TunnelProcessId);
        // After disconnect the process is either gone or a zombie ("Z" in /proc stat) not yet
        // reaped. Both count as ended.
        await WaitUntil(() => !Directory.Exists($"/proc/{pid}") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z"));
        // The exact sequence matters: one event per transition, in order.
        Assert.Equal([TunnelState.Starting, TunnelState.Running, TunnelState.Stopping, TunnelState.Stopped], states);
    }

    [Fact]
    public async Task Connect_RefusesAMissingOrWrongCodeBeforeAnythingStarts()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        var setup = await Manager.BeginTotpSetupAsync(_name, default);
        var totp = new Totp(Base32Encoding.ToBytes(setup.Secret));
        // Confirming with a current code turns on codes for this tunnel, so a connect now needs
        // one.
        await Manager.ConfirmTotpSetupAsync(_name, totp.ComputeTotp(), setup.SetupId, default);

        var missing = await Assert.ThrowsAsync<VpnException>(() => Manager.ConnectAsync(_name, false, false, false, null, default));
        var wrong = await Assert.ThrowsAsync<VpnException>(() => Manager.ConnectAsync(_name, false, false, false, TunnelManagerTests.WrongCode(totp), default));

        Assert.Equal(IpcErrorCode.TotpRequired, missing.Code);
        Assert.Equal(IpcErrorCode.TotpInvalid, wrong.Code);
        // Neither refusal may change the state, write the runtime file or start a process.
        Assert.Equal(TunnelState.Stopped, (await Manager.GetStatusAsync(_name, default)).State);
        Assert.False(File.Exists(RuntimeFile));
        Assert.Null(TunnelProcessId);
    }

    [Fact]
    public async Task Connect_RefusesTunnelModesTheConfigurationCannotCarry()
    {
        // The first tunnel has no DNS, so lockdown must be refused. The second has two peers, so a
        // full tunnel must be refused.
        await Manager.AddAsync(TestData.Config(dns: ""), _name, default);
        await Manager.AddAsync(TestData.Config(extraPeer: $"[Peer]\nPublicKey = {TestData.Key(3)}"), _name + "b", default);

        var lockdown = await Assert.ThrowsAsync<VpnException>(() => Manager.ConnectAsync(_name, true, true, true, null, default));
        var twoPeers = await Assert.ThrowsAsync<VpnException>(() => Manager.ConnectAsync(_name + "b", true, false, false, null, default));

        Assert.Equal(IpcErrorCode.InvalidConfig, lockdown.Code);
        Assert.Contains("keine eigenen DNS-Server", lockdown.Message);
        Assert.Equal(IpcErrorCode.InvalidConfig, twoPeers.Code);
        Assert.Contains("mehrere Gegenstellen", twoPeers.Message);
        Assert.Equal(TunnelState.Stopped, (await Manager.GetStatusAsync(_name, default)).State);
        Assert.False(File.Exists(RuntimeFile));
    }

    [Theory]
    [InlineData(true, true, true, "10.8.0.0/24, 0.0.0.0/0, ::/0")]
    [InlineData(true, true, false, "10.8.0.0/24, 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1")]
    [InlineData(false, false, false, "0.0.0.0/1, 128.0.0.0/1, 10.8.0.0/24")]
    public async Task Connect_WritesTheRoutesOfTheTunnelMode(bool fullIpv4, bool fullIpv6, bool lockdown, string expected)
    {
        await Manager.AddAsync(TestData.Config(lockdown || fullIpv4 ? "10.8.0.0/24" : "0.0.0.0/0, 10.8.0.0/24"), _name, default);

        await Manager.ConnectAsync(_name, fullIpv4, fullIpv6, lockdown, null, default);

        Assert.Contains("AllowedIPs = " + expected + "\n", File.ReadAllText(RuntimeFile));
        var summary = Assert.Single(await Manager.ListAsync(default));
        Assert.Equal((fullIpv4, fullIpv6, lockdown), (summary.FullTunnelIpv4, summary.FullTunnelIpv6, summary.Lockdown));
    }

    [Fact]
    public async Task Connect_ThrowsWhenTheStartFails_AndLeavesAForeignServiceAlone()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        var program = Path.Combine(TestData.TempDirectory(), "foreign");
        File.WriteAllText(program, "#!/bin/sh\nexec sleep 30\n");
        // 0b111_101_101 is mode 0755: owner may read, write and run, others may read and run.
        File.SetUnixFileMode(program, (UnixFileMode)0b111_101_101);
        // A foreign service already holds the tunnel's service name, so ConnectAsync must fail
        // without stopping it.
        var foreign = new ObmeZa.Service.Interop.ServiceController(program);
        foreign.Install("WireGuardTunnel$ELS-" + _name, "none");
        foreign.Start("WireGuardTunnel$ELS-" + _name);

        var error = await Assert.ThrowsAsync<VpnException>(() => Manager.ConnectAsync(_name, false, false, false, null, default));
        var status = await Manager.GetStatusAsync(_name, default);
        // This is read before teardown, because teardown ends the foreign process.
        var foreignStillRuns = TunnelProcessId is { } pid && Directory.Exists($"/proc/{pid}");
        foreign.Teardown("WireGuardTunnel$ELS-" + _name, TimeSpan.FromSeconds(5));

        Assert.Contains("anderer Dienst", error.Message);
        Assert.Equal(TunnelState.Failed, status.State);
        Assert.Equal(error.Message, status.LastError);
        Assert.True(foreignStillRuns);
    }

    [Fact]
    public async Task ServiceRestart_TakesOverARunningTunnel()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        await Manager.SetOptionsAsync(_name, null, null, null, true, default);
        await Manager.ConnectAsync(_name, false, false, false, null, default);
        var pid = TunnelProcessId;

        // A second manager on the same data root acts as a restarted service. An unchanged pid
        // shows it adopted the running process instead of restarting it.
        using var restarted = new ManagerFixture(_fixture.DataRoot);
        await restarted.Manager.StartAsync(default);
        var status = await restarted.Manager.GetStatusAsync(_name, default);
        var stats = await restarted.Manager.GetStatsAsync(_name, default);
        var pidAfterStart = TunnelProcessId;
        await restarted.Manager.DisconnectAsync(_name, default);
        await restarted.Manager.StopAsync(default);

        Assert.Equal(TunnelState.Running, status.State);
        Assert.NotNull(status.Since);
        Assert.True(stats.Available);
        Assert.Equal(pid, pidAfterStart);
        Assert.Null(TunnelProcessId);
        Assert.False(File.Exists(RuntimeFile));
        await WaitUntil(() => !Directory.Exists($"/proc/{pid}") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z"));
    }

    [Fact]
    public async Task Watcher_NoticesATunnelThatStoppedOnItsOwn()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        await Manager.StartAsync(default);
        await Manager.ConnectAsync(_name, false, false, false, null, default);

        // Killing the process directly, without the manager knowing, must be noticed by the
        // watcher started in StartAsync.
        System.Diagnostics.Process.GetProcessById(TunnelProcessId!.Value).Kill();

        // .Result blocks inside the condition because WaitUntil only takes a synchronous check.
        await WaitUntil(() => Manager.GetStatusAsync(_name, default).Result.State == TunnelState.Failed);
        Assert.Equal("Die Verbindung wurde unerwartet beendet.", (await Manager.GetStatusAsync(_name, default)).LastError);
        Assert.False(File.Exists(RuntimeFile));
        await Manager.StopAsync(default);
    }

    [Fact]
    public async Task ServiceStart_ConnectsAutoConnectTunnels_AndMarksThoseWithCodesPending()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        await Manager.AddAsync(TestData.Config(), _name + "c", default);
        await Manager.SetOptionsAsync(_name, null, null, null, true, default);
        await Manager.SetOptionsAsync(_name + "c", null, null, null, true, default);
        var setup = await Manager.BeginTotpSetupAsync(_name + "c", default);
        // The second tunnel needs a code, so the restart cannot connect it unattended and marks it
        // pending instead.
        await Manager.ConfirmTotpSetupAsync(_name + "c", new Totp(Base32Encoding.ToBytes(setup.Secret)).ComputeTotp(), setup.SetupId, default);

        using var restarted = new ManagerFixture(_fixture.DataRoot);
        await restarted.Manager.StartAsync(default);

        await WaitUntil(() => restarted.Manager.GetStatusAsync(_name, default).Result.State == TunnelState.Running);
        var pending = Assert.Single(await restarted.Manager.ListAsync(default), t => t.Name == _name + "c");
        Assert.True(pending.AutoConnectPending);
        Assert.Equal(TunnelState.Stopped, pending.State);
        await restarted.Manager.DisconnectAsync(_name, default);
        await restarted.Manager.StopAsync(default);
    }

    [Fact]
    public async Task Cleanup_RemovesTunnelServicesRuntimeFilesAndStore()
    {
        await Manager.AddAsync(TestData.Config(), _name, default);
        await Manager.ConnectAsync(_name, false, false, false, null, default);

        // Cleanup is static. It works from the data root and a fresh ServiceController, without
        // the running manager.
        var failures = ObmeZa.Service.TunnelManager.Cleanup(_fixture.DataRoot,
            new ObmeZa.Service.Interop.ServiceController(ObmeZa.Service.Program.TunnelServiceExecutable));

        Assert.Equal(ObmeZa.Service.CleanupFailures.None, failures);
        Assert.Null(TunnelProcessId);
        Assert.False(Directory.Exists(Path.Combine(_fixture.DataRoot, "tunnels")));
        Assert.False(Directory.Exists(Path.Combine(_fixture.DataRoot, "runtime")));
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds. It then asserts once more, so a timeout
    /// fails on the condition's final value.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
