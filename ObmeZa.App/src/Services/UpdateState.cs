using ObmeZa.Shared.Updates;

namespace ObmeZa.App.Services;

/// <summary>The persisted state of the updater.</summary>
public sealed record UpdateState
{
    /// <summary>Gets the UTC time of the last update check attempt.</summary>
    public DateTimeOffset? LastAttemptUtc { get; init; }

    /// <summary>Gets the UTC time of the last successful update check.</summary>
    public DateTimeOffset? LastSuccessfulCheckUtc { get; init; }

    /// <summary>Gets the UTC time of the next automatic check attempt.</summary>
    public DateTimeOffset? NextAutomaticAttemptUtc { get; init; }

    /// <summary>Gets the cached update feed, or null when none is cached.</summary>
    public UpdateFeedCache? Cache { get; init; }

    /// <summary>Gets the last version the user was notified about.</summary>
    public UpdateVersion? LastNotifiedVersion { get; init; }

    /// <summary>Gets the highest version seen in the feed.</summary>
    public UpdateVersion? HighestSeenVersion { get; init; }

    /// <summary>Gets the product version at the most recent check attempt.</summary>
    public UpdateVersion? LastAttemptProductVersion { get; init; }

    /// <summary>Gets the version of the dismissed update notice.</summary>
    public UpdateVersion? DismissedNoticeVersion { get; init; }

    /// <summary>Gets the UTC time until which the update notice stays dismissed.</summary>
    public DateTimeOffset? DismissedNoticeUntilUtc { get; init; }
}
