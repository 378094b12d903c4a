using System.Diagnostics;

using System.Globalization;

using System.IO;

using System.Net.Http;

using System.Reflection;

using System.Windows.Input;

using System.Windows.Threading;

using ObmeZa.App.Mvvm;

using ObmeZa.Shared;

using ObmeZa.Shared.Updates;



namespace ObmeZa.App.Services;



/// <summary>

/// Coordinates the client's update experience: when to ask for a newer release,

/// how the result is presented, and — when the installation supports it — how a

/// signed, verified package replaces this one.

/// </summary>

public sealed class UpdateCoordinator : ObservableObject, IDisposable

{

    // Never asks more often than this even unattended, so a client that is left

    // running cannot turn "automatic" into a steady stream of requests.

    private static readonly TimeSpan AutomaticInterval = TimeSpan.FromHours(24);

    // A failed automatic check backs off sooner.

    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);

    // How often the loop looks at its schedule.  Deliberately far finer than

    // AutomaticInterval: the *interval* is what rations traffic, while this only

    // decides how promptly a due attempt or an expired deferral is noticed.

    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    // How long a deferred, security-relevant notice stays away before it comes

    // back on its own.

    private static readonly TimeSpan UrgentDeferral = TimeSpan.FromHours(8);

    // A first check shortly after start, so a notice lands promptly without every

    // client reaching the feed in the same instant.

    // The real delay varies per client inside this range.

    private static readonly TimeSpan MinStartupDelay = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan MaxStartupDelay = TimeSpan.FromSeconds(60);

    // How often the host is asked whether a prepared update is ready, and the

    // longest the client waits before concluding the preparation has stalled.

    private static readonly TimeSpan PreparationPollInterval = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// This outlasts the package download's own total timeout by two minutes. The helper's own
    /// failure can then arrive before this side gives up.
    /// </summary>
    private static readonly TimeSpan PreparationTimeout =

        UpdateFeedConstants.PackageTotalTimeout + TimeSpan.FromMinutes(2);
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");



    private readonly AppSettings _settings;



    // UI state is marshalled here; building observable objects off this

    // dispatcher would make every later change throw at a distance.

    private readonly Dispatcher _dispatcher;



    private readonly UpdateStateStore _store;

    private readonly UpdateResumeStore _resume;
    private readonly TimeProvider _time;



    private readonly UpdateTrustPolicy _trustPolicy;



    // Each check gets its own client.

    private readonly Func<UpdateVersion, UpdateFeedClient> _clientFactory;

    private readonly Func<TimeSpan> _startupDelayProvider;



    private readonly CancellationTokenSource _cts = new();

    // Guards the in-flight check.
    private readonly object _sync = new object();
    // Guards the read-modify-write of the persisted state, so that a later save
    // cannot echo stale values back over a change another path already applied.
    private readonly object _stateLock = new object();
    private Task? _current;
    private Task? _loop;
    private volatile UpdateState _state;

    private bool _disposed;

    // Set once a host that can prepare and launch an installation is attached.
    private IUpdateInstallHost? _host;
    private bool _installRunning;

    // ---------- observable surface ----------

    private UpdateUiState _uiState;
    public UpdateVersion? ProductVersion { get; }
    /// <summary>
    /// Both a product version and a provisioned trust policy are needed. Without either, no check
    /// ever runs.
    /// </summary>
    public bool IsConfigured => ProductVersion != null && _trustPolicy.IsProvisioned;
    public bool IsDevelopmentFeed => false;
    public bool IsInstallOffered => _trustPolicy.IsProvisioned && ProductVersion != null && _host != null;
    /// <summary>
    /// offered &gt; current keeps an offer that is not newer than the installed version from being
    /// installable.
    /// </summary>
    public bool CanInstall => IsInstallOffered && !_installRunning && !IsChecking && _hasUpdate
        && _availableVersion is { } offered && ProductVersion is { } current && offered > current
        && _host is { IsUpdatePreparationSupported: true };

    public bool IsInstalling => _installRunning;
    /// <summary>
    /// Command predicates read IsChecking, so every state change must make WPF requery them.
    /// </summary>
    public UpdateUiState State { get => _uiState; private set { if (SetProperty(ref _uiState, value)) { OnPropertyChanged(nameof(IsChecking)); CommandManager.InvalidateRequerySuggested(); } } }
    public bool IsChecking => _uiState == UpdateUiState.Checking;

    private string _statusText = string.Empty;
    public string StatusText { get => _statusText; private set { if (SetProperty(ref _statusText, value)) { OnPropertyChanged(nameof(UpdateDetailText)); } } }

    public bool HasError { get => _hasError; private set => SetProperty(ref _hasError, value); }
    private bool _hasError;

    private bool _hasUpdate;
    public bool HasUpdate { get => _hasUpdate; private set { if (SetProperty(ref _hasUpdate, value)) { OnPropertyChanged(nameof(UpdateBannerText)); OnPropertyChanged(nameof(IsUpdateNoticeVisible)); } } }

    private UpdateVersion? _availableVersion;
    public UpdateVersion? AvailableVersion { get => _availableVersion; private set { if (SetProperty(ref _availableVersion, value)) { OnPropertyChanged(nameof(UpdateBannerText)); OnPropertyChanged(nameof(IsUpdateNoticeVisible)); } } }

    // A notice the user closed stays away until either a different version arrives
    // or, for a deferred notice, its deferral elapses.
    public bool IsUpdateNoticeVisible
    {
        get
        {
            return _hasUpdate && _availableVersion is { } version
                                && !IsNoticeDismissed(version);
        }
    }

    private bool IsNoticeDismissed(UpdateVersion version)
    {
        return IsNoticeDismissed(_state, version);
    }

    private bool IsNoticeDismissed(UpdateState state, UpdateVersion version)
    {
        if (state.DismissedNoticeVersion != version)
        {
            return false;
        }

        if (state.DismissedNoticeUntilUtc is not { } until)
        {
            return true;
        }

        var now = _time.GetUtcNow();
        // A stored deadline more than one UrgentDeferral (8 h) ahead counts as expired. No saved
        // value can hide the notice longer than a single deferral, whatever the clock or the state
        // file says.
        return until > now
               && until - now <= UrgentDeferral;
    }

    private string _updateTitle = string.Empty;
    public string UpdateTitle { get => _updateTitle; private set => SetProperty(ref _updateTitle, value); }

    private string _updateSummary = string.Empty;
    public string UpdateSummary
    {
        get => _updateSummary;
        private set { if (SetProperty(ref _updateSummary, value)) OnPropertyChanged(nameof(UpdateDetailText)); }
    }

    /// <summary>
    /// During an install the detail line shows progress in place of the release summary.
    /// </summary>
    public string UpdateDetailText => _installRunning ? _statusText : _updateSummary;

    private UpdateSeverity _severity;
    public UpdateSeverity Severity { get => _severity; private set { if (SetProperty(ref _severity, value)) { OnPropertyChanged(nameof(IsUrgent)); OnPropertyChanged(nameof(UpdateBannerText)); OnPropertyChanged(nameof(DismissActionText)); OnPropertyChanged(nameof(DismissActionToolTip)); } } }
    public bool IsUrgent => IsUrgentSeverity(_severity);

    public string UpdateBannerText
    {
        get { return _availableVersion is { } version ? DescribeOffer(version, _severity) : string.Empty; }
    }

    public string DismissActionText => IsUrgent ? "Später erinnern" : "Ausblenden";

    public string DismissActionToolTip => IsUrgent
        ? $"Stellt den Hinweis für {DeferralText} zurück. Danach erscheint er von selbst wieder, weil diese Aktualisierung Sicherheitskorrekturen enthält. Über das Symbol im Infobereich erreichen Sie ihn jederzeit sofort."
        : "Blendet den Hinweis auf diese Version aus. Sobald eine neuere Version vorliegt, erscheint er wieder; über „Jetzt prüfen“ in den Einstellungen holen Sie ihn sofort zurück.";

    /// <summary>
    /// Formats as "8 Stunden".
    /// </summary>
    private static string DeferralText => $"{UrgentDeferral.TotalHours.ToString("0", German)} Stunden";

    public string InstalledVersionText => ProductVersion?.ToString() ?? "unbekannt";
    public string LastCheckedText => FormatTimestamp(_state.LastSuccessfulCheckUtc);

    public ICommand CheckNowCommand { get; }
    public ICommand OpenReleaseNotesCommand { get; }
    public ICommand DismissUpdateNoticeCommand { get; }
    public ICommand InstallUpdateCommand { get; }

    // The action is supplied by whoever owns shell presentation, so this
    // component never touches a window and can be tested without a UI thread.
    public event EventHandler<UpdateNotification>? NotificationRequested;

    /// <summary>
    /// Assigning the destination makes the release notes command re-evaluate
    /// whether it can run.
    /// </summary>
    private Uri? ReleaseNotesUri
    {
        get => _releaseNotesUri;
        set
        {
            _releaseNotesUri = value;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private Uri? _releaseNotesUri;

    public UpdateCoordinator(AppSettings settings, Dispatcher dispatcher)

        : this(settings, dispatcher, store: null, timeProvider: null,

               trustPolicy: null, clientFactory: null, startupDelayProvider: null)

    {

    }



    public UpdateCoordinator(

        AppSettings settings,

        Dispatcher dispatcher,

        UpdateStateStore? store,

        TimeProvider? timeProvider,

        // The default is the only value a built client may actually use.

        UpdateTrustPolicy? trustPolicy,

        Func<UpdateVersion, UpdateFeedClient>? clientFactory,

        // Tests make this zero; nothing else has a reason to.

        Func<TimeSpan>? startupDelayProvider,

        // Tests isolate the resume file; everyone else shares UpdateResumeStore.Default.

        UpdateResumeStore? resumeStore = null)

    {

        ArgumentNullException.ThrowIfNull(settings);

        ArgumentNullException.ThrowIfNull(dispatcher);



        _settings = settings;

        _dispatcher = dispatcher;

        _store = store ?? new UpdateStateStore();
        _resume = resumeStore ?? UpdateResumeStore.Default;
        _time = timeProvider ?? TimeProvider.System;
        _trustPolicy = trustPolicy ?? UpdateTrustPolicy.Production;

        _clientFactory = clientFactory ?? CreateClient;

        _startupDelayProvider = startupDelayProvider ?? DefaultStartupDelay;



        // The product version is stamped into the assembly at build time.

        _state = _store.Load();

        ProductVersion = ResolveProductVersion();



        // Set through the field so the constructor raises no change events. This must come before
        // BuildStatusText, which reads State.
        _uiState = IsConfigured

            ? UpdateUiState.Idle

            : UpdateUiState.NotConfigured;

        _statusText = BuildStatusText();



        CheckNowCommand = new AsyncRelayCommand(

            () => CheckNowAsync(),

            () => IsConfigured && !IsChecking && !_installRunning);



        OpenReleaseNotesCommand = new RelayCommand(

            OpenReleaseNotes,

            () => ReleaseNotesUri is not null);



        DismissUpdateNoticeCommand = new RelayCommand(DismissUpdateNotice, () => IsUpdateNoticeVisible && !_installRunning);

        InstallUpdateCommand = new AsyncRelayCommand(
            InstallAsync,
            () => CanInstall,
            onError: _ => FailInstall("Die Aktualisierung konnte nicht gestartet werden. Bitte versuchen Sie es erneut."));
    }



    /// <summary>

    /// Starts the unattended schedule: one check shortly after startup and then

    /// once per <see cref="AutomaticInterval"/>, skipping anything a manual check

    /// already did recently.  A no-op on client builds without a provisioned update

    /// address.

    /// </summary>

    public void Start()

    {

        if (_disposed || _loop != null || !IsConfigured)

        {

            return;

        }



        _loop = RunLoopAsync(_cts.Token);

    }



    public async Task CheckNowAsync()

    {

        if (_disposed || !IsConfigured)

        {

            return;

        }
        RevealUpdateNotice();
        await StartCheckAsync();
    }

    /// <summary>
    /// Brings a notice back after an explicit user action. A release that was
    /// deferred or dismissed must not stay hidden while a requested check
    /// reports success.
    /// </summary>
    public void RevealUpdateNotice()
    {
        if (_disposed || _state.DismissedNoticeVersion is null)
        {
            return;
        }

        CommitState(static current => current with
        {
            DismissedNoticeVersion = null,
            DismissedNoticeUntilUtc = null
        });
        Publish(() =>
        {
            OnPropertyChanged(nameof(IsUpdateNoticeVisible));
            CommandManager.InvalidateRequerySuggested();
        });
    }
/// <summary>

    /// Applies a change to <see cref="_state"/> under the state lock and persists

    /// it, keeping the in-memory copy equal to what was saved.  An unchanged

    /// state is neither replaced nor saved.

    /// </summary>
    private UpdateState CommitState(Func<UpdateState, UpdateState> change)
    {
        lock (_stateLock)
        {
            var previous = _state;
            var next = change(previous);
            // "No change" is signalled only by returning the same instance. A `with` expression
            // always builds a new record, so it is saved even when every value is identical.
            if (ReferenceEquals(previous, next))
            {
                return previous;
            }
            _state = next;
            _store.Save(next);
            return next;
        }
    }



    private void DismissUpdateNotice()
    {
        if (_disposed || _installRunning || _availableVersion is not { } version)
        {
            return;
        }
        // Urgent releases come back on their own after the deferral; other
        // notices stay hidden until a different version is offered.
        var until = IsUrgent ? _time.GetUtcNow() + UrgentDeferral : (DateTimeOffset?)null;
        CommitState(current => current with
        {
            DismissedNoticeVersion = version,
            DismissedNoticeUntilUtc = until
        });
        Publish(() =>
        {
            OnPropertyChanged(nameof(IsUpdateNoticeVisible));
            CommandManager.InvalidateRequerySuggested();
        });
    }
    public void Dispose()

    {

        if (_disposed)

        {

            return;

        }



        _disposed = true;

        try

        {

            _cts.Cancel();

        }

        catch (Exception)

        {

            // Nothing left to stop.

        }

        // Any check or loop still holding the token ends through its cancellation path.
        _cts.Dispose();

    }



    // ---------- scheduling ----------



    private async Task RunLoopAsync(CancellationToken token)

    {

        try

        {

            // Jittered and bounded rather than fixed, so clients started together

            // do not all request the feed at the same instant.

            await Task.Delay(ClampStartupDelay(_startupDelayProvider()), _time, token).ConfigureAwait(false);



            while (!token.IsCancellationRequested)
            {
                // Runs every poll, so an expired urgent deferral reappears within about 15 minutes
                // of its deadline.
                ExpireNoticeDeferral();
                // No automatic check starts while an install is running.
                if (_settings.AutomaticallyCheckForUpdates && !_installRunning && IsAutomaticAttemptDue())
                {
                    await StartCheckAsync().ConfigureAwait(false);
                }
                await Task.Delay(PollInterval, _time, token).ConfigureAwait(false);
            }
        }

        catch (OperationCanceledException)

        {

            // Disposing the coordinator ends the schedule; there is nothing to

            // report because nothing is waiting on this task.
        }
        catch (Exception)

        {

            // The loop has no caller to report to, and crashing the client for
            // it would be worse than ending the schedule quietly.
        }
    }



    /// <summary>

    /// Whether a fresh automatic attempt is due.

    /// </summary>
    private bool IsAutomaticAttemptDue()
    {
        // Independent of the schedule: a different build than the one that made
        // the last attempt always checks again.
        if (HasProductVersionChangedSinceLastAttempt())
        {
            return true;
        }
        // With no schedule recorded yet, an attempt is due at once.
        return _state.NextAutomaticAttemptUtc is not { } next || _time.GetUtcNow() >= next;
    }

    /// <summary>
    /// Whether this process is not the build recorded by the last attempt,
    /// including when no build has been recorded yet.
    /// </summary>
    private bool HasProductVersionChangedSinceLastAttempt()
    {
        if (ProductVersion is not { } current)
        {
            return false;
        }
        // Returns false without a product version. The loop never starts in that case anyway.
        return _state.LastAttemptProductVersion is not { } observed
               || observed != current;
    }

    /// <summary>
    /// Clears an expired dismissal so the visible state is not stale until the
    /// next successful check. This is only cleanup; visibility already depends
    /// on the deadline.
    /// </summary>
    private void ExpireNoticeDeferral()
    {
        if (_disposed)
        {
            return;
        }
        // The cheap check on a snapshot avoids taking the lock on every poll. The check is
        // repeated inside because another path may have changed the dismissal in between.
        var snapshot = _state;
        if (snapshot.DismissedNoticeVersion is not { } version
            || snapshot.DismissedNoticeUntilUtc is null
            || IsNoticeDismissed(snapshot, version))
        {
            return;
        }
        var expired = CommitState(current =>
        {
            if (current.DismissedNoticeUntilUtc is null
                || current.DismissedNoticeVersion is null
                || IsNoticeDismissed(current, current.DismissedNoticeVersion.Value))
            {
                return current;
            }

            return current with
            {
                DismissedNoticeVersion = null,
                DismissedNoticeUntilUtc = null
            };
        });
        // Visibility depends on the clock, but no property change fires by itself when a deadline
        // passes. This publish is what makes the UI show the notice again.
        if (expired.DismissedNoticeVersion is null)
        {
            Publish(() =>
            {
                OnPropertyChanged(nameof(IsUpdateNoticeVisible));
                CommandManager.InvalidateRequerySuggested();
            });
        }
    }


    /// <summary>

    /// Bounds the randomized wait.  A negative or oversized value from a

    /// replacement provider must not make startup fail or silently stop checking.

    /// </summary>

    private static TimeSpan ClampStartupDelay(TimeSpan value)

    {

        if (value < TimeSpan.Zero)

        {

            return TimeSpan.Zero;

        }



        // Only the ends are bounded. Anything from zero up to the maximum passes, so a zero delay
        // starts checking at once.
        return value > MaxStartupDelay ? MaxStartupDelay : value;

    }



    private static TimeSpan DefaultStartupDelay()

    {

        // Uniform between 15,000 and 60,000 ms. Random.Next excludes its upper bound, hence the
        // +1.
        return MinStartupDelay + TimeSpan.FromMilliseconds(

            Random.Shared.Next(0, (int)(MaxStartupDelay - MinStartupDelay).TotalMilliseconds + 1));

    }



    // At most one check runs at a time.  Two concurrent checks would otherwise
    // race their state writes -- and word "there is an update" twice.
    /// <summary>
    /// Launches a check if none is running, else joins the running one.
    /// </summary>

    private Task StartCheckAsync()

    {

        lock (_sync)

        {

            // A second caller awaits the running check instead of starting another.
            if (_current is { IsCompleted: false } running)

            {

                return running;

            }



            // Started on the pool: its first Publish may block in Invoke, which must not happen
            // while this lock is held.
            var token = _cts.Token;
            _current = Task.Run(() => ExecuteCheckAsync(token));
            return _current;
        }
    }

    private async Task ExecuteCheckAsync(CancellationToken token)

    {

        Publish(() =>

        {

            State = UpdateUiState.Checking;

            HasError = false;

            StatusText = "Es wird nach Aktualisierungen gesucht …";

        });



        // Snapshot taken before the request; Apply merges against the current state under the lock
        // instead.
        var state = _state;

        UpdateCheckResult result;

        try

        {

            // Non-null here: every path into a check requires IsConfigured, which requires a
            // product version.
            using var client = _clientFactory(ProductVersion!.Value);

            var request = new UpdateCheckContext(ProductVersion.Value, state.HighestSeenVersion, state.Cache);

            result = await client.GetLatestAsync(request, token).ConfigureAwait(false);

        }

        catch (OperationCanceledException)

        {
            // Shutdown: leave the state as it was, write nothing.

            return;

        }

        catch (Exception)

        {

            // Deliberately broad: this only guards against something unforeseen

            // escaping a background task and taking the whole client down with it.

            result = new UpdateCheckResult
            {

                Status = UpdateCheckStatus.TemporarilyUnavailable,

                UserMessage = "Der Aktualisierungsdienst ist derzeit nicht erreichbar. Bitte versuchen Sie es später erneut."

            };

        }



        // A shutdown during the request discards the result and writes nothing.
        if (token.IsCancellationRequested)

        {

            return;

        }



        Apply(result);

    }



    /// <summary>

    /// Folds a check result into the persisted state and the presented state.

    ///

    /// A failure advances only the time stamps and never the version information.

    /// </summary>

    private void Apply(UpdateCheckResult result)

    {

        var now = _time.GetUtcNow();

        var succeeded = result.Status is UpdateCheckStatus.UpdateAvailable or UpdateCheckStatus.UpToDate or UpdateCheckStatus.NotModified;



        UpdateNotification? notification = null;

        UpdateState next = CommitState(current =>

        {

            // Success schedules the next attempt 24 h ahead, failure 6 h ahead.
            var candidate = current with

            {

                // Recorded on every attempt, failed or not, because the spacing of
                // automatic attempts is what rations traffic against the feed.
                LastAttemptUtc = now,
                NextAutomaticAttemptUtc = now + (succeeded ? AutomaticInterval : RetryAfterFailure),
                LastAttemptProductVersion = ProductVersion ?? current.LastAttemptProductVersion

            };

            // A result without a manifest, even a successful one, changes only the attempt
            // bookkeeping.
            if (!succeeded || result.Manifest is not { } manifest)

            {

                return candidate;

            }



            // For example, with 2.1 already seen and a manifest for 2.0, 2.1 is kept.
            candidate = candidate with

            {

                LastSuccessfulCheckUtc = now,

                Cache = result.Cache ?? candidate.Cache,

                // The local high-water mark only ever rises.

                HighestSeenVersion = Higher(candidate.HighestSeenVersion, manifest.Version)

            };



            // Notify exactly once per offered release, and never on repetition.

            if (result.Status == UpdateCheckStatus.UpdateAvailable

                && candidate.LastNotifiedVersion != manifest.Version)

            {

                // LastNotifiedVersion is persisted. A restart that sees the same release therefore
                // raises no second balloon.
                candidate = candidate with { LastNotifiedVersion = manifest.Version };

                notification = new UpdateNotification(

                    DescribeOffer(manifest.Version, manifest.Severity),

                    manifest.Summary);

            }



            // When the offered release changes, the dismissal goes with it.

            UpdateVersion? latestOffered = result.Status == UpdateCheckStatus.UpdateAvailable ? manifest.Version : null;

            // An up-to-date result has no offered version, so any stored dismissal is cleared. A
            // different version clears it as well.
            if (candidate.DismissedNoticeVersion != latestOffered)

            {

                return candidate with { DismissedNoticeVersion = null, DismissedNoticeUntilUtc = null };

            }



            if (latestOffered is not null

                && IsUrgentSeverity(manifest.Severity)

                // A plain dismissal of an urgent release becomes a deferral,
                // so the notice comes back on its own.
                && candidate.DismissedNoticeUntilUtc is null)

            {

                // For example, an urgent release dismissed plainly at 09:00 is offered again at
                // 17:00.
                return candidate with { DismissedNoticeUntilUtc = now + UrgentDeferral };

            }

            return candidate;

        });

        Publish(() =>
        {
            if (succeeded && result.Manifest is { } manifest)
            {
                var publishedNewer = result.Status == UpdateCheckStatus.UpdateAvailable;
                HasUpdate = publishedNewer;
                AvailableVersion = publishedNewer
                    ? manifest.Version
                    : null;
                UpdateTitle = publishedNewer
                    ? manifest.Title
                    : string.Empty;
                UpdateSummary = publishedNewer
                    ? manifest.Summary
                    : string.Empty;
                Severity = publishedNewer
                    ? manifest.Severity
                    : UpdateSeverity.Normal;
                ReleaseNotesUri = publishedNewer
                    ? manifest.ReleaseNotesUri
                    : null;
                HasError = false;
                State = publishedNewer
                    ? UpdateUiState.UpdateAvailable
                    : UpdateUiState.UpToDate;
            }
            else
            {
                HasError = true;
                State = UpdateUiState.Failed;
            }

            StatusText = result.UserMessage is { Length: > 0 } message && !succeeded ? message : BuildStatusText();
            OnPropertyChanged(nameof(LastCheckedText));
            OnPropertyChanged(nameof(IsUpdateNoticeVisible));
            CommandManager.InvalidateRequerySuggested();
        });
        // Raised only after the state above has been published, so a handler sees the new offer.
        if (notification is not null)
        {
            var balloon = notification;
            Publish(() => NotificationRequested?.Invoke(this, balloon));
        }
    }

    /// <summary>
    /// Connects the component to whatever can actually operate. Until this runs,
    /// <see cref="IsInstallOffered"/> stays false, so the client never advertises
    /// an install it cannot perform.
    /// </summary>
    public void AttachInstallHost(IUpdateInstallHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        Publish(() =>
        {
            OnPropertyChanged(nameof(IsInstallOffered));
            CommandManager.InvalidateRequerySuggested();
        });
    }

    /// <summary>
    /// Brings back the connections the update cut off, once, using the names
    /// remembered before the installer was started.
    /// </summary>
    public async Task ResumeConnectionsAfterUpdateAsync()
    {
        if (_disposed || _host is not { } host)
        {
            return;
        }
        // Without an attached host this returns early and leaves the pending names untouched for a
        // later call.
        var names = _resume.TakePending(_time.GetUtcNow());
        if (names.Count == 0)
        {
            return;
        }

        host.Report("Verbindungen werden wiederhergestellt", "Nach der Aktualisierung werden die zuvor bestehenden Verbindungen wieder aufgebaut.");
        await host.ReconnectAsync(names, _cts.Token);
    }

    // ---------- installation ----------

    /// <summary>
    /// Confirms, prepares, disconnects and launches the installer. Once the
    /// installer has started, the host shuts this process down.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_disposed || _installRunning || !CanInstall || _host is not { } host
            || _availableVersion is not { } version)
        {
            return;
        }

        _installRunning = true;
        NotifyInstallRunningChanged();

        // Stays empty until a disconnect succeeds.
        IReadOnlyList<string> remembered = Array.Empty<string>();
        try
        {
            // Read before confirming so the dialog can name the connections that will be cut.
            var networkHolders = host.GetTunnelNamesHoldingNetwork();
            if (!host.ConfirmInstall(version, networkHolders))
            {
                return;
            }

            Publish(() =>
            {
                HasError = false;
                State = UpdateUiState.Preparing;
                StatusText = BuildStatusText();
            });

            // A null result means the failure is already shown; nothing has been cut yet.
            var status = await PrepareAndWaitAsync(host, version);
            if (status is null)
            {
                return;
            }
            // Checked before any tunnel is touched, so a rejected package costs no connection.
            if (!TryResolvePackagePath(status.PackagePath, version, out var packagePath))
            {
                FailInstall("Die vorbereitete Installationsdatei liegt nicht am erwarteten geschützten Ort und wird deshalb nicht gestartet. Bitte wenden Sie sich an Ihren Betreuer.");
                return;
            }

            // Asked again after preparation because the tunnels may have changed while the package
            // was downloading. The earlier list was only for the confirmation.
            var toDisconnect = host.GetTunnelNamesHoldingNetwork();
            var toRemember = host.GetRunningTunnelNames();
            Publish(() =>
            {
                State = UpdateUiState.ReadyToInstall;
                StatusText = toDisconnect.Count > 0 ? "Die bestehenden Verbindungen werden getrennt …" : BuildStatusText();
            });

            // Nothing is remembered or cut when no tunnel holds the network, and the installer
            // starts straight away.
            if (toDisconnect.Count > 0)
            {
                // Remembered before anything is cut off, so the next process has
                // an answer even if this one ends abruptly.
                if (toRemember.Count > 0)
                {
                    // The running tunnels are remembered, not only the holders that get
                    // disconnected. The next process can then bring back everything that was up
                    // before.
                    _resume.Remember(toRemember, version, _time.GetUtcNow());
                }

                // On failure the resume record is dropped. This process reconnects what it cut
                // itself, so the next start must not do it a second time.
                if (!await host.DisconnectAllAsync(toDisconnect, _cts.Token))
                {
                    _resume.Clear();
                    FailInstall("Mindestens eine Verbindung ließ sich nicht trennen. Die Aktualisierung wurde abgebrochen; es wurde nichts installiert.");
                    await RestoreAsync(host, toRemember);
                    return;
                }
                // Set only after a successful disconnect, so the broad catch below reconnects only
                // what this attempt really cut.
                remembered = toRemember;
            }

            Publish(() =>
            {
                State = UpdateUiState.LaunchingInstaller;
                StatusText = BuildStatusText();
            });
            switch (StartInstaller(packagePath))
            {
                case InstallerStart.Started:
                    // The resume record stays in place on purpose. The next process takes it in
                    // ResumeConnectionsAfterUpdateAsync.
                    host.Shutdown();
                    return;
                case InstallerStart.Failed:
                    // Nothing has been installed. The connections that were cut
                    // are still wanted, so this process keeps them.
                    _resume.Clear();
                    FailInstall("Die Installation ließ sich nicht starten. Es wurde nichts verändert.");
                    await RestoreAsync(host, remembered);
                    return;
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown began. Nothing to report; nothing further will run.
            _resume.Clear();
        }
        catch (Exception)
        {
            // Anything unanticipated failing mid-way. The notice stays, so the
            // user loses nothing but the attempt.
            _resume.Clear();
            FailInstall("Die Aktualisierung konnte nicht abgeschlossen werden. Bitte versuchen Sie es erneut.");
            if (remembered.Count > 0)
            {
                await RestoreAsync(host, remembered);
            }
        }
        finally
        {
            // Runs on every path, including after Shutdown was requested, so the commands never
            // stay locked.
            _installRunning = false;
            NotifyInstallRunningChanged();
        }
    }

    /// <summary>
    /// Returns a prepared snapshot only once the helper reports the released
    /// version ready, polling for as long as <see cref="PreparationTimeout"/>.
    /// Null means the failure has already been presented, so the caller has
    /// nothing further to say.
    /// </summary>
    private async Task<UpdatePreparationStatus?> PrepareAndWaitAsync(
        IUpdateInstallHost host, UpdateVersion version)
    {
        var expected = version.ToString();
        UpdatePreparationStatus status;
        try
        {
            status = await host.PrepareUpdateAsync(expected, _cts.Token);
        }
        catch (VpnException exception)
        {
            FailInstall(exception.Message);
            return null;
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // The deadline covers only the waits between polls. Shutdown cancels through _cts and ends
        // up in InstallAsync's cancellation catch, not in the timeout message.
        deadline.CancelAfter(PreparationTimeout);
        while (true)
        {
            switch (status.Stage)
            {
                case UpdatePreparationStage.Ready:
                    // A ready package for another version is refused, even though the helper
                    // finished. The user is asked to check again.
                    if (!string.Equals(status.Version, expected, StringComparison.Ordinal))
                    {
                        FailInstall("Es steht inzwischen eine andere Version bereit. Bitte suchen Sie erneut nach Aktualisierungen.");
                        return null;
                    }
                    return status;
                case UpdatePreparationStage.Failed:
                    FailInstall(string.IsNullOrEmpty(status.UserMessage)
                        ? "Die Aktualisierung konnte nicht vorbereitet werden. Bitte versuchen Sie es später erneut."
                        : status.UserMessage!);
                    return null;
                case UpdatePreparationStage.Idle:
                    // The preparation is no longer running.
                    FailInstall("Die Vorbereitung wurde unterbrochen. Bitte versuchen Sie es erneut.");
                    return null;
            }

            var snapshot = status;
            Publish(() => StatusText = DescribeProgress(snapshot));
            try
            {
                // The filter separates the two cancellations. The deadline firing alone is a
                // stall; a cancelled _cts propagates as shutdown.
                await Task.Delay(PreparationPollInterval, _time, deadline.Token);
            }
            catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
            {
                FailInstall("Die Vorbereitung dauert ungewöhnlich lange und wurde abgebrochen.");
                return null;
            }
            try
            {
                status = await host.GetUpdatePreparationAsync(_cts.Token);
            }
            catch (VpnException exception)
            {
                FailInstall(exception.Message);
                return null;
            }
        }
    }

    private static string DescribeProgress(UpdatePreparationStatus status)
    {
        return status.Stage switch
        {
            UpdatePreparationStage.Downloading => DescribeDownload(status),
            UpdatePreparationStage.Validating => "Die Aktualisierung wird geprüft …",
            UpdatePreparationStage.Ready => "Die Aktualisierung ist geprüft und kann installiert werden.",
            _ => "Die Aktualisierung wird geprüft …"
        };
    }

    private static string DescribeDownload(UpdatePreparationStatus status)
    {
        // Sizes are shown only for a known, positive total. Zero or unknown falls back to plain
        // text.
        return status.BytesTotal is { } total and > 0
            ? $"Die Aktualisierung wird geladen … {Formatting.Bytes(status.BytesDownloaded)} von {Formatting.Bytes(total)}"
            : "Die Aktualisierung wird geladen …";
    }

    /// <summary>
    /// Accepts a path that exists and lies exactly at the expected place —
    /// anything else, including a correctly named file that travelled through a
    /// junction, is treated as no answer at all.
    /// </summary>
    private static bool TryResolvePackagePath(string? reported, UpdateVersion version, out string packagePath)
    {
        packagePath = string.Empty;
        if (string.IsNullOrWhiteSpace(reported))
        {
            return false;
        }
        try
        {
            var expected = Path.GetFullPath(Path.Combine(
                ExpectedUpdateRoot, version.ToString(),
                string.Format(CultureInfo.InvariantCulture, "SolteVanSetup-{0}.exe", version)));
            // The reported path must resolve to exactly this location. The comparison ignores
            // case, as Windows paths do. The version appears twice in it: once as the folder and
            // once in the file name.
            if (!string.Equals(Path.GetFullPath(reported.Trim()), expected, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Checked after the name match so only the expected file is probed. Any link or
            // reparse point on the file or an ancestor rejects it.
            if (!File.Exists(expected) || HasRedirection(expected))
            {
                return false;
            }
            packagePath = expected;
            return true;
        }
        catch (Exception)
        {
            // Any I/O or path error counts as no usable package.
            return false;
        }
    }

    /// <summary>
    /// The per-machine ProgramData location where prepared packages are placed.
    /// </summary>
    private static string ExpectedUpdateRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "SolteVan",
            "updates");

    private static bool HasRedirection(string path)
    {
        var file = new FileInfo(path);
        if (file.LinkTarget is not null || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return true;
        }
        var directory = file.Directory;
        // Walks every ancestor up to the volume root, not just the update folder.
        while (directory is not null)
        {
            if (directory.LinkTarget is not null || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
            directory = directory.Parent;
        }
        return false;
    }

    private enum InstallerStart
    {
        /// <summary>The installer process was started.</summary>
        Started,
        /// <summary>The process could not be started at all.</summary>
        Failed
    }

    /// <summary>
    /// Starts the verified package with no arguments and a working directory
    /// beside it.
    /// </summary>
    private static InstallerStart StartInstaller(string packagePath)

    {
        var startInfo = new ProcessStartInfo
        {
            FileName = packagePath,
            WorkingDirectory = Path.GetDirectoryName(packagePath) ?? string.Empty,
            UseShellExecute = false
        };

        try
        {
            // UseShellExecute is false, so the file is started directly rather than through a file
            // association. A null process counts as not started.
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return InstallerStart.Failed;
            }
            return InstallerStart.Started;
        }
        catch (Exception)
        {
            return InstallerStart.Failed;
        }
    }

    /// <summary>
    /// Best-effort: the tunnels were cut for an update that did not happen, and
    /// the user is told the install failed. Reconnecting here brings the
    /// connections back right away.
    /// </summary>
    private static async Task RestoreAsync(IUpdateInstallHost host, IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return;
        }
        try
        {
            // Not tied to _cts. A reconnect after a failed install still runs even if shutdown has
            // been requested meanwhile.
            await host.ReconnectAsync(names, CancellationToken.None);
        }
        catch (Exception)
        {
            // Nothing useful to add here.
        }
    }


    private void FailInstall(string message)

    {

        Publish(() =>

        {

            HasError = true;

            // With an offer still present the state returns to UpdateAvailable. The notice and the
            // install command stay available for another try.
            State = _hasUpdate ? UpdateUiState.UpdateAvailable : UpdateUiState.Failed;

            StatusText = message;

        });

        // Reported to the host as well, so the failure is visible even with the settings page
        // closed.
        _host?.Report("Aktualisierung nicht installiert", message, error: true);
    }

    private void NotifyInstallRunningChanged()

    {

        Publish(() =>

        {

            OnPropertyChanged(nameof(IsInstalling));

            OnPropertyChanged(nameof(UpdateDetailText));

            CommandManager.InvalidateRequerySuggested();

        });

    }



    // ---------- helpers ----------



    private UpdateFeedClient CreateClient(UpdateVersion productVersion)

    {

        return new UpdateFeedClient(new UpdateManifestVerifier(_trustPolicy, null), null, true, productVersion);

    }



    private static UpdateVersion? ResolveProductVersion()

    {
        return UpdateVersion.TryFromAssemblyVersion(

            Assembly.GetExecutingAssembly().GetName().Version, out var current) ? current : null;

    }



    private static UpdateVersion Higher(UpdateVersion? current, UpdateVersion candidate)

    {

        return current is { } seen && seen > candidate ? seen : candidate;

    }



    private static bool IsUrgentSeverity(UpdateSeverity severity)

    {

        return severity is UpdateSeverity.Security or UpdateSeverity.Critical;

    }



    private static string DescribeOffer(UpdateVersion version, UpdateSeverity severity)

    {

        return severity switch

        {

            UpdateSeverity.Security => $"Sicherheitsaktualisierung {version} verfügbar",

            UpdateSeverity.Critical => $"Dringende Aktualisierung {version} verfügbar",

            _ => $"Aktualisierung {version} verfügbar"

        };

    }



    private string BuildStatusText()

    {

        return State switch

        {

            UpdateUiState.NotConfigured => NotConfiguredText,

            UpdateUiState.Checking => "Es wird nach Aktualisierungen gesucht …",

            UpdateUiState.UpToDate => "SolteVan ist auf dem neuesten Stand.",

            UpdateUiState.UpdateAvailable => AvailableVersion is { } version

                ? $"Version {version} steht zur Verfügung."

                : "Eine neuere Version steht zur Verfügung.",

            UpdateUiState.Preparing => "Die Aktualisierung wird vorbereitet …",

            UpdateUiState.ReadyToInstall => "Die Aktualisierung ist geprüft und kann installiert werden.",

            UpdateUiState.LaunchingInstaller => "Die Installation wird gestartet …",

            UpdateUiState.Failed => "Die Suche nach Aktualisierungen ist fehlgeschlagen.",

            _ => "Es wurde in dieser Sitzung noch nicht nach Aktualisierungen gesucht."

        };

    }



    private string NotConfiguredText => ProductVersion is null

        ? "Diese Fassung von SolteVan sucht nicht selbst nach Aktualisierungen. Bitte beziehen Sie Aktualisierungen über Ihren Betreuer."

        : "Die Online-Aktualisierung ist für diese Installation nicht eingerichtet. Bitte beziehen Sie Aktualisierungen über Ihren Betreuer.";



    private string FormatTimestamp(DateTimeOffset? utc)

    {

        if (utc is not { } timestamp)

        {

            return "noch nie";

        }



        var local = timestamp.ToLocalTime();

        var now = _time.GetUtcNow().ToLocalTime();

        var time = local.ToString("HH:mm", German) + " Uhr";

        if (local.Date == now.Date)

        {

            return $"Heute, {time}";

        }

        // For example, a check at 21:05 local time yesterday shows as "Gestern, 21:05 Uhr".
        if (local.Date == now.Date.AddDays(-1))

        {

            return $"Gestern, {time}";

        }

        return $"{local.ToString("dd.MM.yyyy", German)}, {time}";

    }



    // Only release notes on the provisioned update origin are opened.
    private void OpenReleaseNotes()
    {
        var uri = _releaseNotesUri;
        if (uri is null || !IsTrustedReleaseNotesUri(uri))
        {
            return;
        }
        try
        {
            // Shell execution hands the address to the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception)
        {
            // No default browser, or it refused the request.
            Publish(() =>
            {
                HasError = true;
                StatusText = $"Die Versionshinweise konnten nicht geöffnet werden. Bitte öffnen Sie sie in Ihrem Browser unter {UpdateFeedConstants.Origin.Host}.";
            });
        }
    }

    /// <summary>
    /// Accepts only a plain https address below the release path of the
    /// provisioned update origin.
    /// </summary>
    private static bool IsTrustedReleaseNotesUri(Uri uri)
    {
        // The address must be https on the same host and port as the update origin, below
        // /releases/. It must have no query, fragment or user info. Uri lowercases the scheme, so
        // an ordinal comparison suffices.
        return uri.IsAbsoluteUri
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && string.Equals(uri.Host, UpdateFeedConstants.Origin.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == UpdateFeedConstants.Origin.Port
            && uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal)
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Marshals onto the UI dispatcher. Safe after shutdown has begun: a
    /// shut-down dispatcher is the expected end of life, not a fault.
    /// </summary>
    private void Publish(Action action)
    {
        // After Dispose no UI change is made at all, including from checks still finishing.
        if (_disposed || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }
        // Already on the UI thread: run inline, since a blocking Invoke is not needed here.
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }
        try
        {
            // Invoke blocks until the UI has applied the change. Successive Publish calls
            // therefore take effect in the order they were made.
            _dispatcher.Invoke(action);
        }
        catch (TaskCanceledException)
        {
            // The dispatcher was shut down between the check above and the
            // hand-off -- the same expected end of life as the pre-checks.
        }
    }
}
