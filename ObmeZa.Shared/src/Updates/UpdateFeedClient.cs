/*
 * Fetches the feed document from the configured origin, keeps it as a cache record with its ETag,
 * and accepts its manifest only after the signature check and a rollback check. A 304 reuses the
 * caller's cache, which is verified again like a fresh download; network, timeout and JSON
 * failures become TemporarilyUnavailable results, while cancellation through the caller's token is
 * rethrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObmeZa.Shared.Updates;

/// <summary>Lädt den signierten Feed vom Aktualisierungsdienst und bewertet ihn.</summary>
public sealed class UpdateFeedClient : IDisposable
{
    private const string UnavailableText =
        "Der Aktualisierungsdienst ist derzeit nicht erreichbar. Bitte versuchen Sie es später erneut.";
    private const string RejectedText =
        "Die Antwort des Aktualisierungsdienstes war nicht vertrauenswürdig und wurde verworfen.";

    private readonly UpdateManifestVerifier _verifier;
    private readonly HttpClient _http;
    private readonly UpdateVersion _productVersion;

    public UpdateFeedClient(UpdateManifestVerifier verifier, HttpMessageHandler? handler, bool disposeHandler,
        UpdateVersion productVersion)
    {
        _verifier = verifier;
        // The handler is disposed with this client only when disposeHandler is true, letting
        // callers share one handler across clients.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler);
        _http.Timeout = UpdateFeedConstants.FeedTimeout;
        _productVersion = productVersion;
    }

    public async Task<UpdateCheckResult> GetLatestAsync(UpdateCheckContext context, CancellationToken ct)
    {
        if (!_verifier.IsConfigured)
            return Unavailable(UnavailableText);

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_verifier.Origin.AbsoluteUri.TrimEnd('/') + "/update/feed.json"));
        // A cached ETag is sent as If-None-Match so the service can answer 304 Not Modified.
        if (context.Cache?.ETag is { } etag && EntityTagHeaderValue.TryParse(etag, out var tag))
            request.Headers.IfNoneMatch.Add(tag);

        UpdateFeedCache cache;
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // A 304 counts only when a cache was supplied; without one it is not a success status
            // and falls through to the unavailable branch.
            if (response.StatusCode == HttpStatusCode.NotModified && context.Cache is { } cached)
            {
                cache = cached;
            }
            else if (response.IsSuccessStatusCode)
            {
                var feed = JsonSerializer.Deserialize<FeedDocument>(
                    await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                if (feed?.Manifest is null || feed.Signature is null)
                    return Unavailable(RejectedText);
                cache = new UpdateFeedCache(response.Headers.ETag?.ToString(), feed.Manifest, feed.Signature);
            }
            else
            {
                return Unavailable(UnavailableText);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates; a TaskCanceledException from
            // the client timeout reaches the next handler and is reported as unavailable.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Unavailable(UnavailableText);
        }

        var manifest = _verifier.Verify(cache.Manifest, cache.Signature);
        // Ein älteres Manifest als das höchste bisher gesehene wäre ein Rückschritt.
        if (manifest is null || (context.HighestSeenVersion is { } highest && manifest.Version < highest))
            return Unavailable(RejectedText);

        var newer = manifest.Version > _productVersion;
        // True only when the 304 path reused the caller's own cache object.
        var notModified = ReferenceEquals(cache, context.Cache);
        // Newer takes precedence over not-modified, so a 304 with a manifest above the product
        // version still reports UpdateAvailable; equal or lower versions give NotModified or
        // UpToDate.
        return new UpdateCheckResult
        {
            Status = newer ? UpdateCheckStatus.UpdateAvailable
                : notModified ? UpdateCheckStatus.NotModified : UpdateCheckStatus.UpToDate,
            Manifest = manifest,
            Cache = cache
        };
    }

    public void Dispose() => _http.Dispose();

    private static UpdateCheckResult Unavailable(string message) =>
        new() { Status = UpdateCheckStatus.TemporarilyUnavailable, UserMessage = message };

    private sealed record FeedDocument(string? Manifest, string? Signature);
}
