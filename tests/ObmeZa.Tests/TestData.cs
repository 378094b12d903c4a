namespace ObmeZa.Tests;

/// <summary>Keys and configurations shared by the tests.</summary>
internal static class TestData
{
    public static string Key(byte fill) => Convert.ToBase64String(Enumerable.Repeat(fill, 32).ToArray());

    public static string Config(string allowedIps = "10.8.0.0/24", string dns = "DNS = 10.8.0.1", string extraPeer = "") => $"""
        [Interface]
        PrivateKey = {Key(1)}
        Address = 10.8.0.2/24
        {dns}

        [Peer]
        PublicKey = {Key(2)}
        AllowedIPs = {allowedIps}
        Endpoint = vpn.example:51820
        {extraPeer}
        """;

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "obmeza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>A TunnelManager over a fresh data root, joined as Program joins it.</summary>
internal sealed class ManagerFixture : IDisposable
{
    public ManagerFixture(string? dataRoot = null)
    {
        DataRoot = dataRoot ?? TestData.TempDirectory();
        Manager = new ObmeZa.Service.TunnelManager(DataRoot,
            new ObmeZa.Service.Interop.ServiceController(ObmeZa.Service.Program.TunnelServiceExecutable),
            new ObmeZa.Service.Net.LocalNetworkInspector(Microsoft.Extensions.Logging.Abstractions.NullLogger<ObmeZa.Service.Net.LocalNetworkInspector>.Instance),
            new ObmeZa.Service.Net.GatewayPinger(Microsoft.Extensions.Logging.Abstractions.NullLogger<ObmeZa.Service.Net.GatewayPinger>.Instance),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<ObmeZa.Service.TunnelManager>.Instance);
    }

    public string DataRoot { get; }

    public ObmeZa.Service.TunnelManager Manager { get; }

    public void Dispose() => Manager.Dispose();
}
