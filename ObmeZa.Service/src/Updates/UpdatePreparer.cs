/*
 * Downloads and checks an update package in the background and exposes its progress as a status
 * object. PrepareUpdateAsync validates the request, claims the single running slot under a lock
 * and starts RunAsync without awaiting it. RunAsync fetches and verifies the signed feed through
 * UpdateFeedClient, insists the feed still offers the requested version, then streams the package
 * into a protected file while hashing it. Report and Fail replace the shared status under the same
 * lock and GetUpdatePreparationAsync reads it, so callers poll for Downloading, Validating, Ready
 * or Failed.
 */
using System.Reflection;
using System.Security.Cryptography;
using ObmeZa.Service.Security;
using ObmeZa.Shared;
using ObmeZa.Shared.Updates;

namespace ObmeZa.Service.Updates;

/// <summary>
/// Bereitet eine Aktualisierung vor: lädt und prüft den Feed selbst, verlangt die erwartete
/// Version, lädt das Paket, prüft Größe und SHA-256 und legt es geschützt unter
/// <c>updates/&lt;Version&gt;/SolteVanSetup-&lt;Version&gt;.exe</c> ab.
/// </summary>
public sealed class UpdatePreparer
{
    private readonly string _updatesDirectory;
    private readonly UpdateManifestVerifier _verifier;
    private readonly HttpMessageHandler _handler;
    /// <summary>
    /// Guards every read and replacement of _status, which the background run and callers touch
    /// concurrently.
    /// </summary>
    private readonly object _sync = new();
    private UpdatePreparationStatus _status = new() { Stage = UpdatePreparationStage.Idle };

    /// <param name="handler">Für das Laden; <c>null</c> nimmt den Standard.</param>
    public UpdatePreparer(string dataRoot, UpdateManifestVerifier verifier, HttpMessageHandler? handler)
    {
        _updatesDirectory = Path.Combine(dataRoot, "updates");
        _verifier = verifier;
        // The one handler serves both the feed request and the package download; both clients are
        // built with disposeHandler false so it outlives them.
        _handler = handler ?? new SocketsHttpHandler();
    }

    public Task<bool> IsUpdateStagingSupportedAsync() => Task.FromResult(_verifier.IsConfigured);

    public Task<UpdatePreparationStatus> GetUpdatePreparationAsync(CancellationToken ct)
    {
        lock (_sync)
            return Task.FromResult(_status);
    }

    /// <summary>Startet die Vorbereitung von <paramref name="expectedVersion"/> und liefert den Stand.</summary>
    public Task<UpdatePreparationStatus> PrepareUpdateAsync(string expectedVersion, CancellationToken ct)
    {
        if (!_verifier.IsConfigured)
            throw new VpnException(IpcErrorCode.NotSupported, "Dieser Dienst ist nicht für Aktualisierungen eingerichtet.");
        if (!UpdateVersion.TryParse(expectedVersion, out var expected))
            throw new VpnException(IpcErrorCode.InvalidConfig, "Die angeforderte Version ist ungültig.");

        lock (_sync)
        {
            // A run in progress is returned as is, even when another version is requested; a Ready
            // result for the same version string is reused instead of downloading again.
            var running = _status.Stage is UpdatePreparationStage.Downloading or UpdatePreparationStage.Validating;
            if (running || (_status.Stage == UpdatePreparationStage.Ready && _status.Version == expectedVersion))
                return Task.FromResult(_status);
            // Marking Downloading inside the lock, before the task starts, stops a second
            // concurrent call from launching a parallel run.
            _status = new UpdatePreparationStatus { Stage = UpdatePreparationStage.Downloading, Version = expectedVersion };
        }

        // Started without awaiting and without the caller's token, so the download continues after
        // this call returns and callers poll for the outcome.
        _ = Task.Run(() => RunAsync(expected));
        return GetUpdatePreparationAsync(ct);
    }

    private async Task RunAsync(UpdateVersion expected)
    {
        try
        {
            UpdateVersion.TryFromAssemblyVersion(Assembly.GetExecutingAssembly().GetName().Version, out var own);
            using var feed = new UpdateFeedClient(_verifier, _handler, false, own);
            // No highest-seen version and no cache are passed, so the feed is always fetched in
            // full and not checked for rollback here.
            var result = await feed.GetLatestAsync(new UpdateCheckContext(own, null, null), CancellationToken.None).ConfigureAwait(false);
            if (result.Manifest is not { Package: { Url: not null } package } manifest)
            {
                Fail(expected, result.UserMessage ?? "Der Aktualisierungsdienst ist derzeit nicht erreichbar. Bitte versuchen Sie es später erneut.");
                return;
            }

            // The feed may have moved on since expected was offered; only an exact match is
            // downloaded.
            if (manifest.Version != expected)
            {
                Fail(expected, "Der Aktualisierungsdienst bietet inzwischen eine andere Version an. Bitte suchen Sie erneut nach Aktualisierungen.");
                return;
            }

            var folder = Path.Combine(_updatesDirectory, expected.ToString());
            ProtectedStateFiles.EnsureDirectory(_updatesDirectory, DirectoryProtection.ReadOnlyForUsers);
            ProtectedStateFiles.EnsureDirectory(folder, DirectoryProtection.ReadOnlyForUsers);
            var target = Path.Combine(folder, $"SolteVanSetup-{expected}.exe");

            using var http = new HttpClient(_handler, false) { Timeout = UpdateFeedConstants.PackageTotalTimeout };
            // ResponseHeadersRead streams the body instead of buffering the whole package, and a
            // non-success status throws HttpRequestException, reported as a load failure.
            using var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var download = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var intact = true;
            ProtectedStateFiles.Write(target, FileProtection.ReadOnlyForUsers, file =>
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                // Stops at end of stream or once more than package.Size bytes arrived. With Size
                // 100000 and 81920-byte reads, totals go 81920 then 100000 and the next read
                // returns 0; an oversized body writes at most one extra buffer before the loop
                // ends with a wrong total.
                while ((read = download.Read(buffer)) > 0 && total <= package.Size)
                {
                    total += read;
                    hash.AppendData(buffer, 0, read);
                    file.Write(buffer, 0, read);
                    Report(expected, UpdatePreparationStage.Downloading, total, package.Size);
                }

                Report(expected, UpdatePreparationStage.Validating, total, package.Size);
                // Both the exact length and the SHA-256 must match; ToHexString yields uppercase
                // hex, hence the case-insensitive comparison with the manifest value.
                intact = total == package.Size
                         && Convert.ToHexString(hash.GetHashAndReset()).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase);
                // The exception leaves the write callback and is caught below as a damaged
                // package.
                if (!intact)
                    throw new InvalidDataException();
            });

            lock (_sync)
                _status = new UpdatePreparationStatus
                {
                    Stage = UpdatePreparationStage.Ready, Version = expected.ToString(), PackagePath = target,
                    BytesDownloaded = package.Size, BytesTotal = package.Size
                };
        }
        catch (InvalidDataException)
        {
            Fail(expected, "Die geladene Aktualisierung ist beschädigt oder wurde verändert und wird nicht installiert.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            Fail(expected, "Die Aktualisierung konnte nicht geladen werden. Bitte versuchen Sie es später erneut.");
        }
    }

    /// <summary>
    /// Each update builds a fresh status object, so one already handed to a caller stays unchanged.
    /// </summary>
    private void Report(UpdateVersion version, UpdatePreparationStage stage, long downloaded, long total)
    {
        lock (_sync)
            _status = new UpdatePreparationStatus
            {
                Stage = stage, Version = version.ToString(), BytesDownloaded = downloaded, BytesTotal = total
            };
    }

    private void Fail(UpdateVersion version, string message)
    {
        lock (_sync)
            _status = new UpdatePreparationStatus
            {
                Stage = UpdatePreparationStage.Failed, Version = version.ToString(), UserMessage = message
            };
    }
}
