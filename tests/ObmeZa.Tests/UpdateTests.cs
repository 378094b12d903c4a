/*
 * Tests the update path in memory: Publish signs a manifest with a fresh P-256 key and places it
 * on FeedServer, and UpdateFeedClient and UpdatePreparer run against that handler instead of the
 * network. Verifier builds the trust policy from a key's SubjectPublicKeyInfo, so passing a
 * different key makes the signature check fail. Each test instance owns its own key and server.
 * Publish must run before a check or preparation, otherwise every request gets 404. FeedServer
 * answers 304 whenever If-None-Match is "1", which drives the cached second check.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ObmeZa.Service.Updates;
using ObmeZa.Shared;
using ObmeZa.Shared.Updates;

namespace ObmeZa.Tests;

public class UpdateTests : IDisposable
{
    private static readonly Uri Origin = new("https://updates.test");
    private static readonly UpdateVersion Installed = new(1, 3, 0);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly FeedServer _server = new();

    public void Dispose() => _key.Dispose();

    /// <summary>
    /// The trust policy holds exactly one base64 public key, the test key unless another is given.
    /// </summary>
    private UpdateManifestVerifier Verifier(ECDsa? key = null) =>
        new(new UpdateTrustPolicy([Convert.ToBase64String((key ?? _key).ExportSubjectPublicKeyInfo())]), Origin);

    private void Publish(string version, byte[] package, string? sha256 = null)
    {
        // The $$ raw string keeps single braces as JSON and interpolates only {{ }}. The sha256
        // override lets a test declare a hash that does not match the package, while size is
        // always the real length.
        var manifest = Encoding.UTF8.GetBytes($$"""
            {"version":"{{version}}","severity":"security","title":"SolteVan {{version}}","summary":"Korrekturen",
             "releaseNotes":"https://updates.test/releases/{{version}}",
             "package":{"url":"https://updates.test/pkg/{{version}}.exe","sha256":"{{sha256 ?? Convert.ToHexString(SHA256.HashData(package))}}","size":{{package.Length}} } }
            """);
        // The signature covers these exact manifest bytes, and the feed carries both as base64
        // strings so the signed bytes reach the client unchanged.
        var signature = _key.SignData(manifest, HashAlgorithmName.SHA256);
        _server.Files["/update/feed.json"] = Encoding.UTF8.GetBytes(
            "{\"manifest\":\"" + Convert.ToBase64String(manifest) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        // The package path matches the URL written into the manifest.
        _server.Files[$"/pkg/{version}.exe"] = package;
    }

    private async Task<UpdateCheckResult> CheckAsync(UpdateCheckContext? context = null, ECDsa? trusted = null)
    {
        // A new client per check means cache state carries over only through the context passed
        // in.
        using var client = new UpdateFeedClient(Verifier(trusted), _server, false, Installed);
        return await client.GetLatestAsync(context ?? new UpdateCheckContext(Installed, null, null), default);
    }

    [Fact]
    public async Task FeedClient_ReportsANewerSignedVersion()
    {
        Publish("1.4.0", [1, 2, 3]);

        var result = await CheckAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal(new UpdateVersion(1, 4, 0), result.Manifest!.Version);
        Assert.Equal(UpdateSeverity.Security, result.Manifest.Severity);
        Assert.Equal(new Uri("https://updates.test/releases/1.4.0"), result.Manifest.ReleaseNotesUri);
        // "1" is the ETag FeedServer puts on every response.
        Assert.Equal("\"1\"", result.Cache!.ETag);
    }

    [Fact]
    public async Task FeedClient_AnswersUpToDateAndNotModifiedWithTheCachedManifest()
    {
        Publish("1.3.0", [1]);

        var first = await CheckAsync();
        // Passing first.Cache makes the client send If-None-Match "1", so the server returns 304
        // and the manifest must come from the cache.
        var second = await CheckAsync(new UpdateCheckContext(Installed, null, first.Cache));

        Assert.Equal(UpdateCheckStatus.UpToDate, first.Status);
        Assert.Equal(UpdateCheckStatus.NotModified, second.Status);
        Assert.Equal("\"1\"", _server.LastIfNoneMatch);
        Assert.Equal(new UpdateVersion(1, 3, 0), second.Manifest!.Version);
    }

    [Fact]
    public async Task FeedClient_RefusesAForeignSignatureAndARollback()
    {
        Publish("1.4.0", [1]);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var foreign = await CheckAsync(trusted: other);
        // The context's second version, 1.5.0, is above the published 1.4.0, and the test expects
        // that offer to be refused.
        var rollback = await CheckAsync(new UpdateCheckContext(Installed, new UpdateVersion(1, 5, 0), null));

        // Both a foreign signature and a rollback report TemporarilyUnavailable, and the foreign
        // one yields no manifest.
        Assert.Equal(UpdateCheckStatus.TemporarilyUnavailable, foreign.Status);
        Assert.Null(foreign.Manifest);
        Assert.Equal(UpdateCheckStatus.TemporarilyUnavailable, rollback.Status);
        Assert.Contains("nicht vertrauenswürdig", rollback.UserMessage);
    }

    [Fact]
    public async Task Preparer_StagesTheVerifiedPackage()
    {
        var dataRoot = TestData.TempDirectory();
        Publish("1.4.0", Encoding.UTF8.GetBytes("setup"));
        var preparer = new UpdatePreparer(dataRoot, Verifier(), _server);

        var status = await PrepareAsync(preparer, "1.4.0");

        Assert.Equal(UpdatePreparationStage.Ready, status.Stage);
        var expected = Path.Combine(dataRoot, "updates", "1.4.0", "SolteVanSetup-1.4.0.exe");
        Assert.Equal(expected, status.PackagePath);
        Assert.Equal("setup", File.ReadAllText(expected));
        if (!OperatingSystem.IsWindows())
            Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(expected));
        Assert.True(await preparer.IsUpdateStagingSupportedAsync());
    }

    [Fact]
    public async Task Preparer_RefusesAPackageWhoseHashDiffersOrAnotherVersion()
    {
        var dataRoot = TestData.TempDirectory();
        // Sixty-four zeros are a well-formed hex SHA-256 that cannot match the package.
        Publish("1.4.0", Encoding.UTF8.GetBytes("setup"), sha256: new string('0', 64));
        var preparer = new UpdatePreparer(dataRoot, Verifier(), _server);

        var damaged = await PrepareAsync(preparer, "1.4.0");
        // The feed offers 1.4.0, so asking for 1.5.0 must fail.
        var other = await PrepareAsync(preparer, "1.5.0");

        Assert.Equal(UpdatePreparationStage.Failed, damaged.Stage);
        Assert.Equal("Die geladene Aktualisierung ist beschädigt oder wurde verändert und wird nicht installiert.", damaged.UserMessage);
        Assert.False(File.Exists(Path.Combine(dataRoot, "updates", "1.4.0", "SolteVanSetup-1.4.0.exe")));
        // The version directory exists but must be empty, so no partial download is left behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(dataRoot, "updates", "1.4.0")));
        Assert.Equal(UpdatePreparationStage.Failed, other.Stage);
        Assert.Contains("andere Version", other.UserMessage);
    }

    private static async Task<UpdatePreparationStatus> PrepareAsync(UpdatePreparer preparer, string version)
    {
        var status = await preparer.PrepareUpdateAsync(version, default);
        // Polls at most 100 times at 50 ms, about 5 seconds, while the stage is Downloading or
        // Validating, and returns the last status even if still in progress.
        for (var i = 0; i < 100 && status.Stage is UpdatePreparationStage.Downloading or UpdatePreparationStage.Validating; i++)
        {
            await Task.Delay(50);
            status = await preparer.GetUpdatePreparationAsync(default);
        }

        return status;
    }

    /// <summary>The update origin: answers files by path, with ETag "1" and 304 for a matching If-None-Match.</summary>
    private sealed class FeedServer : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];

        public string? LastIfNoneMatch { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Recorded on every request, including those that end in 404.
            LastIfNoneMatch = request.Headers.IfNoneMatch.FirstOrDefault()?.ToString();
            if (!Files.TryGetValue(request.RequestUri!.AbsolutePath, out var content))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            // Any request carrying "1" gets 304 without content, whatever the path.
            var response = LastIfNoneMatch == "\"1\""
                ? new HttpResponseMessage(HttpStatusCode.NotModified)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
            response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"1\"");
            return Task.FromResult(response);
        }
    }
}
