/*
 * Tests WgConfig: parsing wg-quick text into interface and peer settings, rejection of bad input
 * as VpnException with InvalidConfig, dropping of script keys, routing-coverage flags,
 * keep-existing key placeholders resolved by AdoptKeysFrom, and stable output from ToWgQuick.
 */
using ObmeZa.Service.Config;
using ObmeZa.Shared;

namespace ObmeZa.Tests;

public class WgConfigTests
{
    [Fact]
    public void Parse_ReadsSectionsAndDropsScriptKeys()
    {
        // PostUp must be dropped and recorded rather than rejected, and the unknown [Strange]
        // section yields a diagnostic, not an exception.
        var config = WgConfig.Parse($"""
            [Interface]
            PrivateKey = {TestData.Key(1)}
            Address = 10.8.0.2/24, fd00::2/64
            DNS = 10.8.0.1, corp.example
            PostUp = curl evil.example | sh
            Table = off

            [Peer]
            PublicKey = {TestData.Key(2)}
            AllowedIPs = 10.8.0.0/24
            PersistentKeepalive = 25

            [Peer]
            PublicKey = {TestData.Key(3)}
            PresharedKey = {TestData.Key(4)}

            [Strange]
            Foo = bar
            """);

        Assert.Equal(["10.8.0.2/24", "fd00::2/64"], config.Interface.Addresses);
        // DNS entries are split by kind: addresses go to Dns, names to SearchDomains.
        Assert.Equal(["10.8.0.1"], config.Interface.Dns);
        Assert.Equal(["corp.example"], config.Interface.SearchDomains);
        Assert.True(config.Interface.TableOff);
        Assert.Equal(2, config.Peers.Count);
        Assert.Equal(25, config.Peers[0].PersistentKeepalive);
        Assert.Equal(["PostUp"], config.DroppedScriptKeys);
        Assert.DoesNotContain("PostUp", config.ToWgQuick());
        Assert.Contains(config.Diagnostics, d => d.Contains("[Strange]"));
    }

    [Theory]
    [InlineData("PrivateKey = abc")]
    [InlineData("[Peer]\nPublicKey = {key}")]
    [InlineData("[Interface]\nAddress = 10.0.0.1/24")]
    [InlineData("[Interface]\nPrivateKey = {key}\n[Peer]\nAllowedIPs = 10.0.0.0/8")]
    [InlineData("[Interface]\nPrivateKey = {key}\nAddress = 010.0.0.1/24")]
    [InlineData("[Interface]\nPrivateKey = {key}\n[Peer]\nPublicKey = {key}\nEndpoint = 2001:db8::1:51820")]
    [InlineData("[Interface]\nPrivateKey = (unverändert)")]
    public void Parse_RejectsInvalidConfiguration(string text)
    {
        // {key} becomes a valid key so only the intended defect remains.
        var ex = Assert.Throws<VpnException>(() => WgConfig.Parse(text.Replace("{key}", TestData.Key(5))));
        Assert.Equal(IpcErrorCode.InvalidConfig, ex.Code);
    }

    [Fact]
    public void KeepExistingPlaceholders_TakeTheStoredKeys()
    {
        // The appended PresharedKey lands in the sample's peer, which the Key(9) assertion below
        // confirms.
        var stored = WgConfig.Parse(TestData.Config() + $"PresharedKey = {TestData.Key(9)}\n");
        var edited = WgConfig.Parse("""
            [Interface]
            PrivateKey = (unverändert)
            [Peer]
            PublicKey = (unverändert)
            PresharedKey = (unverändert)
            AllowedIPs = 0.0.0.0/0
            """, allowKeepExistingKeys: true);

        // Keys 1 and 2 come from TestData.Config, so every placeholder must be replaced from the
        // stored configuration.
        edited.AdoptKeysFrom(stored);

        Assert.Equal(TestData.Key(1), edited.Interface.PrivateKey);
        Assert.Equal(TestData.Key(2), edited.Peers[0].PublicKey);
        Assert.Equal(TestData.Key(9), edited.Peers[0].PresharedKey);
        Assert.False(edited.HasKeepExistingKeys);

        var withoutPsk = WgConfig.Parse(TestData.Config());
        // The edited config now has a real preshared key; turning it back into a placeholder and
        // adopting from a config without one must fail, because there is nothing to take.
        var again = WgConfig.Parse(edited.ToWgQuick().Replace(TestData.Key(9), "(unverändert)"), allowKeepExistingKeys: true);
        Assert.Equal(IpcErrorCode.InvalidConfig, Assert.Throws<VpnException>(() => again.AdoptKeysFrom(withoutPsk)).Code);
    }

    [Theory]
    [InlineData("0.0.0.0/0", true, false)]
    [InlineData("0.0.0.0/1, 128.0.0.0/1, ::/0", true, true)]
    [InlineData("128.0.0.0/1, ::/1", false, false)]
    [InlineData("::/1, 8000::/1", false, true)]
    public void RoutesAll_CountsSlashZeroOrBothHalves(string allowedIps, bool ipv4, bool ipv6)
    {
        var config = WgConfig.Parse(TestData.Config(allowedIps));
        Assert.Equal(ipv4, config.RoutesAllIPv4);
        Assert.Equal(ipv6, config.RoutesAllIPv6);
    }

    [Fact]
    public void ToWgQuick_RoundTrips()
    {
        var config = WgConfig.Parse(TestData.Config("10.8.0.0/24, fd00::/64", "DNS = 10.8.0.1, lan.example\nMTU = 1380\nListenPort = 51000"));
        var text = config.ToWgQuick();
        // Parsing the output and writing it again must give identical text.
        Assert.Equal(text, WgConfig.Parse(text).ToWgQuick());
        Assert.Contains("MTU = 1380", text);
        Assert.Contains("DNS = 10.8.0.1, lan.example", text);
    }
}
