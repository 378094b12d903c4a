/*
 * Types for the signed update manifest and for the inputs and results of a feed check; they carry
 * data only.
 */
using System.Text.Json.Serialization;

namespace ObmeZa.Shared.Updates;

/// <summary>
/// Severity is written and read as its name rather than a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdateSeverity>))]
public enum UpdateSeverity
{
    Normal,
    Security,
    Critical
}

/// <summary>Das signierte Manifest einer Version aus dem Feed.</summary>
public sealed class UpdateManifest
{
    public UpdateVersion Version { get; init; }
    public UpdateSeverity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Read from the JSON member releaseNotes rather than a name derived from the property.
    /// </summary>
    [JsonPropertyName("releaseNotes")]
    public Uri? ReleaseNotesUri { get; init; }
    public UpdatePackage? Package { get; init; }
}

public sealed class UpdatePackage
{
    public Uri? Url { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// UpdatePreparer requires the download to be exactly Size bytes and its SHA-256 hex to equal
    /// Sha256, ignoring case.
    /// </summary>
    public long Size { get; init; }
}

/// <summary>Der zuletzt geladene Feed mit seinem ETag; wird bei jeder Verwendung neu geprüft.</summary>
public sealed record UpdateFeedCache(string? ETag, string Manifest, string Signature);

/// <summary>
/// A null HighestSeenVersion skips the rollback check in UpdateFeedClient, and a null Cache sends
/// no If-None-Match.
/// </summary>
public sealed record UpdateCheckContext(UpdateVersion ProductVersion, UpdateVersion? HighestSeenVersion, UpdateFeedCache? Cache);

public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    NotModified,
    TemporarilyUnavailable
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public UpdateManifest? Manifest { get; init; }
    public UpdateFeedCache? Cache { get; init; }
    public string? UserMessage { get; init; }
}
