/*
 * Keeps the window's view of the tunnel service, sends user commands to it, and acts as the host
 * for update installation. Service events, a one-second poll and command handlers feed
 * ReloadAsync. ReloadAsync merges the service's tunnel list into the same TunnelViewModel
 * instances, refreshes status, picks a selection and queues a one-time auto-connect prompt. Errors
 * from commands and event handlers go through ShowError into a single notification slot, and a new
 * message replaces the old one. The constructor subscribes to settings and service events and
 * Dispose detaches them. InitializeAsync must be called to start the poll timer and the service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObmeZa.App.Mvvm;
using ObmeZa.App.Services;
using ObmeZa.Shared;
using ObmeZa.Shared.Updates;

namespace ObmeZa.App.ViewModels;

/// <summary>
/// Main window state: the tunnel list, the selected tunnel, service availability, notifications
/// and the host side of the update installation.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable, IUpdateInstallHost
{
    /// <summary>
    /// Caps how many one-time codes a flow takes. Enable and disable prompt at most this many
    /// times, while ConnectAsync makes one extra connect call because its first call carries no
    /// code.
    /// </summary>
    private const int MaxTotpAttempts = 5;
    /// <summary>
    /// Together with DisconnectSettleInterval this bounds the wait in DisconnectAllAsync to 40 ×
    /// 250 ms, about 10 seconds plus the time spent checking.
    /// </summary>
    private const int DisconnectSettleAttempts = 40;

    /// <summary>
    /// Drives OnPollTick. A tick that arrives while the previous one is still awaiting is dropped
    /// through _pollRunning.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DisconnectSettleInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Used both as the unavailable tip and as the message after a retry that returns without
    /// starting.
    /// </summary>
    private const string ServiceNotRunningText =
        "Der SolteVan-Dienst läuft nicht. Bitte starten Sie den Dienst oder installieren Sie die Anwendung erneut.";

    /// <summary>
    /// Hint passed back into the code dialogs after the service answers TotpInvalid.
    /// </summary>
    private const string WrongCodeText =
        "Der Code war nicht korrekt. Bitte geben Sie den aktuell angezeigten Code ein.";

    private readonly VpnConnectionService _service;
    private readonly IDialogService _dialogs;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// May be null. In that case IsUpdatePreparationSupported is false and
    /// RequirePreparationGateway throws NotSupported.
    /// </summary>
    private readonly IUpdatePreparationGateway? _preparation;

    private TunnelViewModel? _selectedTunnel;
    private bool _isServiceAvailable;
    private bool _isLoading;
    /// <summary>
    /// Reentrancy guard for the async void OnPollTick, so only one poll pass runs at a time.
    /// </summary>
    private bool _pollRunning;
    private bool _disposed;
    /// <summary>
    /// True only while ShowPendingAutoConnect is inside the dialog call, so a reload during that
    /// time does not open a second prompt.
    /// </summary>
    private bool _autoConnectPromptRunning;
    /// <summary>
    /// Makes the auto-connect prompt appear at most once per period of availability.
    /// OnAvailabilityChanged clears it when the service comes back.
    /// </summary>
    private bool _autoConnectPromptDone;
    /// <summary>
    /// Set only for a ServiceUntrusted failure and cleared on any assignment of true to
    /// IsServiceAvailable. While set, StatusSummary and StatusSummaryTip report the untrusted state
    /// instead of the unreachable one.
    /// </summary>
    private string? _serviceUntrustedMessage;
    private bool _isNotificationOpen;
    private bool _notificationOffersRestart;
    private bool _notificationIsError;
    private string _notificationTitle = string.Empty;
    private string _notificationMessage = string.Empty;

    public MainViewModel(
        VpnConnectionService service,
        IDialogService dialogs,
        Dispatcher dispatcher,
        AppSettings settings,
        UpdateCoordinator updates,
        IUpdatePreparationGateway? preparation = null)
    {
        _service = service;
        _dialogs = dialogs;
        _dispatcher = dispatcher;
        _preparation = preparation;
        Settings = settings;
        Updates = updates ?? throw new ArgumentNullException(nameof(updates));

        Settings.PropertyChanged += OnSettingsChanged;
        // Registers this instance as the coordinator's IUpdateInstallHost, which is how the
        // explicit interface members below get called.
        Updates.AttachInstallHost(this);

        _service.AvailabilityChanged += OnAvailabilityChanged;
        _service.TunnelStateChanged += OnTunnelStateChanged;
        _service.TunnelsChanged += OnTunnelsChanged;

        // Created stopped at Background priority on the given dispatcher. InitializeAsync starts
        // it.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = PollInterval };
        _pollTimer.Tick += OnPollTick;

        // Has no can-execute predicate, so retry stays usable while the service is down. Every
        // async command passes ShowError as its error handler, which is how exceptions thrown in
        // the handlers below become notifications.
        RetryServiceCommand = new AsyncRelayCommand(RetryServiceAsync, null, ShowError);
        RefreshCommand = new AsyncRelayCommand(ReloadAsync, () => IsServiceAvailable, ShowError);
        AddTunnelCommand = new AsyncRelayCommand(AddTunnelAsync, () => IsServiceAvailable, ShowError);
        // Works only on the selection. The tunnel-parameter commands below fall back to
        // SelectedTunnel when their parameter is null.
        ReplaceConfigCommand = new AsyncRelayCommand(ReplaceConfigAsync, () => SelectedTunnel is not null, ShowError);
        DeleteTunnelCommand = new AsyncRelayCommand<TunnelViewModel>(
            DeleteTunnelAsync, t => (t ?? SelectedTunnel) is not null, ShowError);
        // Connect and disconnect have no fallback to the selection: a null parameter disables
        // them.
        ConnectCommand = new AsyncRelayCommand<TunnelViewModel>(
            ConnectAsync, t => t?.CanConnect ?? false, ShowError);
        DisconnectCommand = new AsyncRelayCommand<TunnelViewModel>(
            DisconnectAsync, t => t?.CanDisconnect ?? false, ShowError);
        ToggleTotpCommand = new AsyncRelayCommand<TunnelViewModel>(
            ToggleTotpAsync, t => (t ?? SelectedTunnel) is not null && IsServiceAvailable, ShowError);
        ShowTunnelOptionsCommand = new AsyncRelayCommand<TunnelViewModel>(
            ShowTunnelOptionsAsync, t => (t ?? SelectedTunnel) is not null && IsServiceAvailable, ShowError);
        ShowAboutCommand = new RelayCommand(_dialogs.ShowAbout, null);
        ShowSettingsCommand = new RelayCommand(() => _dialogs.ShowSettings(Settings, Updates), null);
        DismissNotificationCommand = new RelayCommand(() => IsNotificationOpen = false, null);
        // Only raises RestartRequested; whoever subscribes decides what a restart means.
        RestartApplicationCommand = new RelayCommand(() => RestartRequested?.Invoke(this, EventArgs.Empty), null);
    }

    public event EventHandler? RestartRequested;

    /// <summary>
    /// Raised after reloads, connects, disconnects, state events and auto-connect attempts, so
    /// listeners can rebuild views that are not bound to Tunnels.
    /// </summary>
    public event EventHandler? TunnelsUpdated;

    public ObservableCollection<TunnelViewModel> Tunnels { get; } = new();

    public AppSettings Settings { get; }

    public UpdateCoordinator Updates { get; }

    public TunnelViewModel? SelectedTunnel
    {
        get => _selectedTunnel;
        // When SetProperty reports a change, the new tunnel's log is reset and its detail is
        // loaded without awaiting. Errors from that load reach ShowError inside LoadDetailAsync.
        // Assigning null only raises the derived flags.
        set
        {
            if (SetProperty(ref _selectedTunnel, value, nameof(SelectedTunnel)))
            {
                OnPropertiesChanged([nameof(HasSelection), nameof(ShowSelectionHint)]);
                if (value is not null)
                {
                    value.ResetLog();
                    LoadDetailAsync(value);
                }
            }
        }
    }

    public bool HasSelection => SelectedTunnel is not null;

    public bool HasTunnels => Tunnels.Count > 0;

    public bool ShowSelectionHint => HasTunnels && !HasSelection;

    public bool HasMultipleTunnels => Tunnels.Count > 1;

    /// <summary>
    /// Example: with three tunnels the count is formatted with the current culture, giving "3
    /// Verbindungen".
    /// </summary>
    public string TunnelCountText => Tunnels.Count switch
    {
        0 => "Keine Verbindung",
        1 => "1 Verbindung",
        _ => Tunnels.Count.ToString(CultureInfo.CurrentCulture) + " Verbindungen",
    };

    public bool IsServiceAvailable
    {
        get => _isServiceAvailable;
        private set
        {
            // The untrusted message is dropped on every assignment of true, even when the value
            // was already true, so a stale message cannot outlive a working service.
            if (value)
            {
                _serviceUntrustedMessage = null;
            }

            if (SetProperty(ref _isServiceAvailable, value, nameof(IsServiceAvailable)))
            {
                OnPropertiesChanged([nameof(IsServiceUnavailable), nameof(StatusSummary), nameof(StatusSummaryTip)]);
                // Raises WPF's RequerySuggested so that commands listening to it re-check
                // predicates, several of which read IsServiceAvailable.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsServiceUnavailable => !_isServiceAvailable;

    public string ServiceUnavailableMessage => ServiceNotRunningText;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value, nameof(IsLoading));
    }

    public bool IsNotificationOpen
    {
        get => _isNotificationOpen;
        set => SetProperty(ref _isNotificationOpen, value, nameof(IsNotificationOpen));
    }

    public string NotificationTitle
    {
        get => _notificationTitle;
        private set => SetProperty(ref _notificationTitle, value, nameof(NotificationTitle));
    }

    public string NotificationMessage
    {
        get => _notificationMessage;
        private set => SetProperty(ref _notificationMessage, value, nameof(NotificationMessage));
    }

    public bool NotificationIsError
    {
        get => _notificationIsError;
        private set => SetProperty(ref _notificationIsError, value, nameof(NotificationIsError));
    }

    /// <summary>
    /// Title and message joined by a line break. With an empty title only the message is returned.
    /// Its change is raised by hand in ShowNotification.
    /// </summary>
    public string NotificationFullText => NotificationTitle.Length != 0
        ? NotificationTitle + Environment.NewLine + NotificationMessage
        : NotificationMessage;

    public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? "Version " + version.ToString(3)
        : "Version 1.0";

    public string StatusSummary
    {
        // Checked in this order: service down (untrusted or unreachable), then the first Running
        // tunnel, then any tunnel in transition, then idle. With several running tunnels only the
        // first one in list order is named.
        get
        {
            if (!IsServiceAvailable)
            {
                return _serviceUntrustedMessage is not null
                    ? "Dienst nicht vertrauenswürdig"
                    : "Dienst nicht erreichbar";
            }

            TunnelViewModel? active = Tunnels.FirstOrDefault(t => t.State == TunnelState.Running);
            if (active is not null)
            {
                return "Verbunden mit " + active.Name;
            }

            return Tunnels.Any(t => t.IsTransitioning)
                ? "Verbindung wird aufgebaut …"
                : "Keine Verbindung aktiv";
        }
    }

    /// <summary>
    /// Null while the service is reachable. Otherwise it is the service's own untrusted text if one
    /// was recorded, else the generic not-running text.
    /// </summary>
    public string? StatusSummaryTip => IsServiceAvailable
        ? null
        : _serviceUntrustedMessage ?? ServiceUnavailableMessage;

    public ICommand RetryServiceCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand AddTunnelCommand { get; }

    public ICommand ReplaceConfigCommand { get; }

    public ICommand DeleteTunnelCommand { get; }

    public ICommand ConnectCommand { get; }

    public ICommand DisconnectCommand { get; }

    public ICommand ToggleTotpCommand { get; }

    public ICommand ShowTunnelOptionsCommand { get; }

    public ICommand ShowAboutCommand { get; }

    public ICommand ShowSettingsCommand { get; }

    public ICommand DismissNotificationCommand { get; }

    public bool NotificationOffersRestart
    {
        get => _notificationOffersRestart;
        // A restart offer cannot be dismissed, because NotificationCanDismiss is its inverse.
        // OnTunnelStateChanged closes it once any tunnel reaches Running.
        private set
        {
            if (SetProperty(ref _notificationOffersRestart, value, nameof(NotificationOffersRestart)))
            {
                OnPropertyChanged(nameof(NotificationCanDismiss));
            }
        }
    }

    public bool NotificationCanDismiss => !NotificationOffersRestart;

    public ICommand RestartApplicationCommand { get; }

    public async Task InitializeAsync()
    {
        // The timer starts before the service so it keeps ticking even if the start fails. Ticks
        // do nothing while the service is unavailable.
        _pollTimer.Start();
        try
        {
            // ConfigureAwait(true) keeps every continuation on the dispatcher thread, which the
            // observable collection and bound properties require. The same holds for every await
            // in this class.
            bool started = await _service.StartAsync().ConfigureAwait(true);
            IsServiceAvailable = _service.IsAvailable;
            if (started)
            {
                // ReloadAsync raises TunnelsUpdated itself, so the RaiseUpdated at the end runs
                // only on the failed or not-started paths. An exception from this reload is also
                // handled as a start failure.
                await ReloadAsync().ConfigureAwait(true);
                await ResumeAfterUpdateAsync().ConfigureAwait(true);
                return;
            }
        }
        catch (Exception ex)
        {
            NoteServiceStartFailure(ex);
        }

        RaiseUpdated();
    }

    /// <summary>
    /// Idempotent. It stops polling and detaches the settings and service handlers subscribed in
    /// the constructor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pollTimer.Stop();
        _pollTimer.Tick -= OnPollTick;
        Settings.PropertyChanged -= OnSettingsChanged;
        _service.AvailabilityChanged -= OnAvailabilityChanged;
        _service.TunnelStateChanged -= OnTunnelStateChanged;
        _service.TunnelsChanged -= OnTunnelsChanged;
    }

    /// <summary>
    /// Public entry point that does not go through a command, so it shows its own errors. IsActive
    /// decides between disconnecting and connecting.
    /// </summary>
    public async Task ToggleAsync(TunnelViewModel tunnel)
    {
        try
        {
            if (tunnel.IsActive)
            {
                await DisconnectAsync(tunnel).ConfigureAwait(true);
                return;
            }

            await ConnectAsync(tunnel).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    public void ShowError(Exception exception)
    {
        // FileBlocked becomes a restart offer that cannot be dismissed. Other VpnExceptions show
        // their own message, and any other exception shows a generic text instead of its message.
        if (exception is VpnException { Code: IpcErrorCode.FileBlocked } blocked)
        {
            ShowRestartOffer("Von Windows blockiert", blocked.Message);
            return;
        }

        string message = exception is VpnException vpn
            ? vpn.Message
            : "Die Aktion konnte nicht ausgeführt werden. Bitte versuchen Sie es erneut.";
        ShowMessage("Es ist ein Fehler aufgetreten", message, true);
    }

    public void ShowMessage(string title, string message, bool isError = false)
    {
        ShowNotification(title, message, isError, false);
    }

    public void ShowRestartOffer(string title, string message)
    {
        ShowNotification(title, message, true, true);
    }

    /// <summary>
    /// Failures while resuming connections after an update are shown as a notification and do not
    /// fail InitializeAsync.
    /// </summary>
    private async Task ResumeAfterUpdateAsync()
    {
        try
        {
            await Updates.ResumeConnectionsAfterUpdateAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// A ServiceUntrusted failure is remembered so the status line and tip switch to the untrusted
    /// wording. Every other exception goes through ShowError.
    /// </summary>
    private void NoteServiceStartFailure(Exception ex)
    {
        if (ex is VpnException { Code: IpcErrorCode.ServiceUntrusted } untrusted)
        {
            _serviceUntrustedMessage = untrusted.Message;
            OnPropertiesChanged([nameof(StatusSummary), nameof(StatusSummaryTip)]);
            ShowMessage("Dienst nicht vertrauenswürdig", untrusted.Message, true);
            return;
        }

        ShowError(ex);
    }

    /// <summary>
    /// IsLoading is cleared in the outer finally on every path. Availability is re-read from the
    /// service both after a throw and after a normal return.
    /// </summary>
    private async Task RetryServiceAsync()
    {
        IsLoading = true;
        try
        {
            bool started;
            try
            {
                started = await _service.RetryAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                IsServiceAvailable = _service.IsAvailable;
                NoteServiceStartFailure(ex);
                return;
            }

            IsServiceAvailable = _service.IsAvailable;
            if (started)
            {
                await ReloadAsync().ConfigureAwait(true);
                return;
            }

            // Reached when the retry returned false without throwing.
            ShowMessage("Dienst nicht erreichbar", ServiceNotRunningText, true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Returns without raising TunnelsUpdated when the service is unavailable. Otherwise it merges
    /// the list, refreshes the status of active tunnels, then either picks a selection or reloads
    /// the current one's detail. The finally clears IsLoading, raises TunnelsUpdated and queues the
    /// auto-connect check even when a step throws.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (!_service.IsAvailable)
        {
            return;
        }

        IsLoading = true;
        try
        {
            IReadOnlyList<TunnelSummary> summaries = await _service.ListTunnelsAsync().ConfigureAwait(true);
            MergeTunnels(summaries);

            // Iterates over a snapshot, because the awaits inside let service events change
            // Tunnels in the meantime.
            foreach (TunnelViewModel tunnel in Tunnels.Where(t => t.IsActive).ToList())
            {
                try
                {
                    tunnel.ApplyStatus(await _service.GetStatusAsync(tunnel.Name).ConfigureAwait(true));
                }
                catch (VpnException)
                {
                    // The status is refreshed again with the next state event.
                }
            }

            if (SelectedTunnel is null)
            {
                // Prefers an active tunnel. The setter already starts the detail load for a new
                // selection, so the explicit load below only covers an unchanged selection. The
                // return still runs the finally.
                SelectedTunnel = Tunnels.FirstOrDefault(t => t.IsActive) ?? Tunnels.FirstOrDefault();
                return;
            }

            TunnelViewModel? selected = SelectedTunnel;
            if (selected is not null)
            {
                LoadDetailAsync(selected);
            }
        }
        finally
        {
            IsLoading = false;
            RaiseUpdated();
            SchedulePendingAutoConnectCheck();
        }
    }

    private void MergeTunnels(IReadOnlyList<TunnelSummary> summaries)
    {
        // Keys are compared ignoring case. ToDictionary throws if Tunnels ever holds two names
        // that differ only in case.
        Dictionary<string, TunnelViewModel> existing = Tunnels.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Updates in place so existing view models, and the selection with them, survive, and the
        // order follows the service. Example: Tunnels [A, B] and summaries [B, C]. B is moved from
        // 1 to 0, giving [B, A]. C is inserted at 1, giving [B, C, A]. A was not seen and is
        // removed, leaving [B, C].
        for (int index = 0; index < summaries.Count; index++)
        {
            TunnelSummary summary = summaries[index];
            seen.Add(summary.Name);

            if (existing.TryGetValue(summary.Name, out TunnelViewModel? tunnel))
            {
                tunnel.ApplySummary(summary);
                int current = Tunnels.IndexOf(tunnel);
                // The index bound keeps Move inside the collection.
                if (current != index && index < Tunnels.Count)
                {
                    Tunnels.Move(current, index);
                }
            }
            else
            {
                TunnelViewModel created = new(_service, summary, ShowError);
                if (index <= Tunnels.Count)
                {
                    Tunnels.Insert(index, created);
                }
                else
                {
                    Tunnels.Add(created);
                }
            }
        }

        // Uses a snapshot because it removes while iterating. The selection is cleared first so it
        // never points at an item that has left the list.
        foreach (TunnelViewModel removed in Tunnels.Where(t => !seen.Contains(t.Name)).ToList())
        {
            if (ReferenceEquals(SelectedTunnel, removed))
            {
                SelectedTunnel = null;
            }

            Tunnels.Remove(removed);
        }

        // These values derive from Tunnels.Count and are not raised by the collection, so they are
        // raised here.
        OnPropertiesChanged([nameof(HasTunnels), nameof(HasMultipleTunnels), nameof(TunnelCountText), nameof(StatusSummary), nameof(ShowSelectionHint)]);
    }

    /// <summary>
    /// Called without awaiting. The Contains check drops a detail that arrives after its tunnel was
    /// removed by a later merge.
    /// </summary>
    private async void LoadDetailAsync(TunnelViewModel tunnel)
    {
        try
        {
            TunnelDetail detail = await _service.GetTunnelAsync(tunnel.Name).ConfigureAwait(true);
            if (Tunnels.Contains(tunnel))
            {
                tunnel.ApplyDetail(detail);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async Task AddTunnelAsync()
    {
        // Null means the dialog was cancelled.
        AddTunnelResult? input = _dialogs.ShowAddTunnel();
        if (input is null)
        {
            return;
        }

        string? createdName = input.IsEncrypted
            ? await ImportEncryptedAsync(input).ConfigureAwait(true)
            : await ImportPlainAsync(input).ConfigureAwait(true);
        // Null means the encrypted import was abandoned at the password prompt.
        if (createdName is null)
        {
            return;
        }

        // The new entry exists only after the reload. It is then looked up by the service-reported
        // name, ignoring case.
        await ReloadAsync().ConfigureAwait(true);

        TunnelViewModel? created = FindTunnel(createdName);
        if (created is not null)
        {
            SelectedTunnel = created;
        }

        ShowMessage("Verbindung hinzugefügt", "Die Konfiguration wurde übernommen und sicher gespeichert.", false);
        // A null tunnel, when the lookup found nothing, is ignored inside OfferTotpSetupAsync.
        await OfferTotpSetupAsync(created).ConfigureAwait(true);
    }

    private async Task OfferTotpSetupAsync(TunnelViewModel? tunnel)
    {
        if (tunnel is null || tunnel.TotpEnabled)
        {
            return;
        }

        if (!_dialogs.AskTotpSetup(tunnel.Name))
        {
            return;
        }

        await EnableTotpAsync(tunnel).ConfigureAwait(true);
    }

    private async Task<string?> ImportPlainAsync(AddTunnelResult input)
    {
        // Returns the name from the service's reply, which AddTunnelAsync uses to find the new
        // entry.
        return (await _service.AddTunnelAsync(input.ConfigText ?? string.Empty, input.Name).ConfigureAwait(true)).Name;
    }

    /// <summary>
    /// Retries without a cap. ContainerCorrupt is treated as a wrong password and asks again with a
    /// hint. An empty or cancelled prompt returns null, and any other exception reaches the
    /// command's error handler.
    /// </summary>
    private async Task<string?> ImportEncryptedAsync(AddTunnelResult input)
    {
        string password = input.Password ?? string.Empty;
        string? hint = null;

        while (true)
        {
            try
            {
                return (await _service.ImportEncryptedAsync(input.ContainerText ?? string.Empty, password, input.Name).ConfigureAwait(true)).Name;
            }
            catch (VpnException ex) when (ex.Code == IpcErrorCode.ContainerCorrupt)
            {
                hint = "Das Kennwort passt nicht zu dieser Datei.";
            }

            string? retry = _dialogs.ShowPasswordPrompt(
                "Bitte geben Sie das Kennwort zur gewählten Datei erneut ein. Achten Sie dabei auf Groß- und Kleinschreibung.",
                hint);
            if (string.IsNullOrEmpty(retry))
            {
                return null;
            }

            password = retry;
        }
    }

    /// <summary>
    /// Returns the first entry whose name matches ignoring case, or null.
    /// </summary>
    private TunnelViewModel? FindTunnel(string name)
    {
        return Tunnels.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private async Task ShowTunnelOptionsAsync(TunnelViewModel? parameter)
    {
        TunnelViewModel? tunnel = parameter ?? SelectedTunnel;
        if (tunnel is null)
        {
            return;
        }

        // Only the ConfigureTotp result leads anywhere; every other result of the options dialog
        // is ignored.
        if (_dialogs.ShowTunnelOptions(tunnel) == TunnelOptionsAction.ConfigureTotp)
        {
            await ToggleTotpAsync(tunnel).ConfigureAwait(true);
        }
    }

    private async Task ReplaceConfigAsync()
    {
        TunnelViewModel? tunnel = SelectedTunnel;
        if (tunnel is null)
        {
            return;
        }

        // Fresh detail is fetched for the dialog instead of using the cached view model. A null
        // result from the dialog means cancel.
        TunnelDetail detail = await _service.GetTunnelAsync(tunnel.Name).ConfigureAwait(true);
        string? config = _dialogs.ShowReplaceConfig(detail);
        if (config is null)
        {
            return;
        }

        await _service.UpdateTunnelAsync(tunnel.Name, config).ConfigureAwait(true);
        await ReloadAsync().ConfigureAwait(true);
        ShowMessage("Konfiguration ersetzt", "Die neue Konfiguration wird beim nächsten Verbindungsaufbau verwendet.", false);
    }

    private async Task DeleteTunnelAsync(TunnelViewModel? parameter)
    {
        TunnelViewModel? tunnel = parameter ?? SelectedTunnel;
        if (tunnel is null)
        {
            return;
        }

        if (!_dialogs.ShowConfirm(
                "Verbindung löschen",
                "Soll die Verbindung „" + tunnel.Name + "“ endgültig gelöscht werden? Die gespeicherte Konfiguration inklusive Schlüssel wird dabei entfernt.",
                "Löschen",
                true))
        {
            return;
        }

        // The selection is cleared only after the delete succeeded. The reload then removes the
        // entry through MergeTunnels.
        await _service.DeleteTunnelAsync(tunnel.Name).ConfigureAwait(true);
        if (ReferenceEquals(SelectedTunnel, tunnel))
        {
            SelectedTunnel = null;
        }

        await ReloadAsync().ConfigureAwait(true);
    }

    private async Task ConnectAsync(TunnelViewModel? tunnel)
    {
        if (tunnel is null)
        {
            return;
        }

        // IsBusy stays set across every connect call and code dialog, and the finally clears it on
        // every exit.
        tunnel.IsBusy = true;
        try
        {
            tunnel.ResetLog();
            string? code = null;
            string? hint = null;

            // Each pass makes one connect call. The first call sends no code, so the service
            // decides whether a code is needed at all; a tunnel without one-time codes connects on
            // that first call. Other VpnExceptions leave the method and reach the command's error
            // handler, and the finally block still clears IsBusy. Sending MaxTotpAttempts codes takes
            // one pass more than that.
            for (int attempt = 0; attempt <= MaxTotpAttempts; attempt++)
            {
                try
                {
                    await _service.ConnectTunnelAsync(tunnel.Name, tunnel.FullTunnelIpv4, tunnel.FullTunnelIpv6, tunnel.Lockdown, code).ConfigureAwait(true);
                    return;
                }
                catch (VpnException ex) when (ex.Code is IpcErrorCode.TotpRequired or IpcErrorCode.TotpInvalid)
                {
                    // TotpRequired, from the first call without a code, gives no hint. TotpInvalid
                    // adds the wrong-code hint to the next prompt. Trace with 5: calls on passes 0
                    // to 5, codes asked after passes 0 to 4, and a failure on pass 5 breaks to the
                    // message below.
                    hint = ex.Code == IpcErrorCode.TotpInvalid ? WrongCodeText : null;
                }
                catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpLocked)
                {
                    ShowMessage(
                        "Zu viele Fehlversuche",
                        "Diese Verbindung ist wegen mehrerer falscher Codes vorübergehend gesperrt. Bitte warten Sie einen Moment und versuchen Sie es dann erneut.",
                        true);
                    // A lock is reported as a message and the method returns normally, so the
                    // command does not treat it as an error.
                    return;
                }

                // The last pass asks for no code it could not send any more.
                if (attempt == MaxTotpAttempts)
                {
                    break;
                }

                code = _dialogs.ShowTotpCode(
                    "Einmalcode eingeben",
                    "Die Verbindung „" + tunnel.Name + "“ ist auf diesem Gerät mit einem Einmalcode geschützt. Bitte geben Sie den aktuellen Code aus Ihrer Authenticator-App ein.",
                    hint);
                // An empty or cancelled entry ends the attempt without a message.
                if (string.IsNullOrEmpty(code))
                {
                    return;
                }
            }

            // Reached only through the break after the last allowed pass.
            ShowMessage(
                "Verbindung nicht aufgebaut",
                "Der eingegebene Code wurde mehrfach nicht akzeptiert. Bitte prüfen Sie, ob die Uhrzeit auf diesem Gerät und in Ihrer Authenticator-App übereinstimmt.",
                true);
        }
        finally
        {
            tunnel.IsBusy = false;
            RaiseUpdated();
        }
    }

    /// <summary>
    /// Errors propagate to the caller. IsBusy is still cleared and listeners are notified.
    /// </summary>
    private async Task DisconnectAsync(TunnelViewModel? tunnel)
    {
        if (tunnel is null)
        {
            return;
        }

        tunnel.IsBusy = true;
        try
        {
            await _service.DisconnectTunnelAsync(tunnel.Name).ConfigureAwait(true);
        }
        finally
        {
            tunnel.IsBusy = false;
            RaiseUpdated();
        }
    }

    private void SchedulePendingAutoConnectCheck()
    {
        // Queued at Background priority so the prompt opens after the current reload has finished.
        // The flags are checked again when it runs, because they can change in between.
        if (_disposed || _autoConnectPromptDone || _autoConnectPromptRunning)
        {
            return;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowPendingAutoConnect));
    }

    private void ShowPendingAutoConnect()
    {
        if (_disposed || _autoConnectPromptDone || _autoConnectPromptRunning || !_service.IsAvailable)
        {
            return;
        }

        // Only tunnels flagged AutoConnectPending that are not already active are offered.
        List<string> pending = Tunnels
            .Where(t => t.AutoConnectPending && !t.IsActive)
            .Select(t => t.Name)
            .ToList();
        if (pending.Count == 0)
        {
            return;
        }

        _autoConnectPromptRunning = true;
        try
        {
            // Marked done before the dialog so the prompt is not offered again, even if the dialog
            // throws.
            _autoConnectPromptDone = true;
            // TryAutoConnectAsync is handed to the dialog as the callback it calls with a name and
            // a code.
            _dialogs.ShowPendingAutoConnect(pending, TryAutoConnectAsync);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            _autoConnectPromptRunning = false;
            RaiseUpdated();
        }
    }

    /// <summary>
    /// Turns each outcome into a result value instead of throwing. A name missing from Tunnels is
    /// still attempted, with all three connect options false.
    /// </summary>
    private async Task<AutoConnectAttemptResult> TryAutoConnectAsync(string name, string code)
    {
        TunnelViewModel? tunnel = FindTunnel(name);
        bool fullTunnelIpv4 = tunnel?.FullTunnelIpv4 ?? false;
        bool fullTunnelIpv6 = tunnel?.FullTunnelIpv6 ?? false;
        bool lockdown = tunnel?.Lockdown ?? false;

        if (tunnel is not null)
        {
            tunnel.IsBusy = true;
        }

        try
        {
            await _service.ConnectTunnelAsync(name, fullTunnelIpv4, fullTunnelIpv6, lockdown, code).ConfigureAwait(true);
            return AutoConnectAttemptResult.Connected;
        }
        catch (VpnException ex) when (ex.Code is IpcErrorCode.TotpRequired or IpcErrorCode.TotpInvalid)
        {
            return AutoConnectAttemptResult.InvalidCode;
        }
        catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpLocked)
        {
            return AutoConnectAttemptResult.Locked;
        }
        catch (Exception)
        {
            return AutoConnectAttemptResult.Failed;
        }
        finally
        {
            if (tunnel is not null)
            {
                tunnel.IsBusy = false;
            }

            RaiseUpdated();
        }
    }

    private async Task ToggleTotpAsync(TunnelViewModel? parameter)
    {
        TunnelViewModel? tunnel = parameter ?? SelectedTunnel;
        if (tunnel is null)
        {
            return;
        }

        if (tunnel.TotpEnabled)
        {
            await DisableTotpAsync(tunnel).ConfigureAwait(true);
        }
        else
        {
            await EnableTotpAsync(tunnel).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// One setup is started and its SetupId is reused for up to MaxTotpAttempts confirmations. A
    /// cancelled dialog ends quietly. After success the reload refreshes TotpEnabled, and other
    /// exceptions reach the command's error handler.
    /// </summary>
    private async Task EnableTotpAsync(TunnelViewModel tunnel)
    {
        if (tunnel.TotpEnabled)
        {
            ShowMessage(
                "Einmalcode bereits eingerichtet",
                "Für diese Verbindung ist bereits ein Einmalcode eingerichtet. Entfernen Sie ihn zuerst, wenn Sie einen neuen einrichten möchten.",
                false);
            return;
        }

        TotpSetupResponse setup = await _service.BeginTotpSetupAsync(tunnel.Name).ConfigureAwait(true);
        string? hint = null;

        for (int attempt = 0; attempt < MaxTotpAttempts; attempt++)
        {
            string? code = _dialogs.ShowTotpSetup(tunnel.Name, setup, hint);
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            try
            {
                await _service.ConfirmTotpSetupAsync(tunnel.Name, code, setup.SetupId).ConfigureAwait(true);
                await ReloadAsync().ConfigureAwait(true);
                ShowMessage(
                    "Einmalcode eingerichtet",
                    "Beim Verbinden wird nun der aktuelle Einmalcode aus Ihrer Authenticator-App abgefragt.",
                    false);
                return;
            }
            catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpInvalid)
            {
                hint = WrongCodeText;
            }
            catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpLocked)
            {
                ShowMessage("Zu viele Fehlversuche", "Die Einrichtung ist vorübergehend gesperrt. Bitte versuchen Sie es später erneut.", true);
                return;
            }
        }

        ShowMessage(
            "Einmalcode nicht eingerichtet",
            "Der eingegebene Code wurde mehrfach nicht akzeptiert. Bitte prüfen Sie, ob die Uhrzeit auf diesem Gerät und in Ihrer Authenticator-App übereinstimmt.",
            true);
    }

    /// <summary>
    /// Takes up to MaxTotpAttempts codes. Each wrong code adds the hint to the next prompt, a lock
    /// ends the flow with a message, and other exceptions propagate.
    /// </summary>
    private async Task DisableTotpAsync(TunnelViewModel tunnel)
    {
        string? hint = null;

        for (int attempt = 0; attempt < MaxTotpAttempts; attempt++)
        {
            string? code = _dialogs.ShowTotpCode(
                "Einmalcode entfernen",
                "Zum Aufheben des Schutzes für „" + tunnel.Name + "“ wird ein gültiger Einmalcode benötigt. Danach kann sich jeder an diesem Gerät ohne Code verbinden.",
                hint);
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            try
            {
                await _service.DisableTotpAsync(tunnel.Name, code).ConfigureAwait(true);
                await ReloadAsync().ConfigureAwait(true);
                ShowMessage("Einmalcode entfernt", "Diese Verbindung ist nicht mehr durch einen Einmalcode geschützt.", false);
                return;
            }
            catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpInvalid)
            {
                hint = WrongCodeText;
            }
            catch (VpnException ex) when (ex.Code == IpcErrorCode.TotpLocked)
            {
                ShowMessage("Zu viele Fehlversuche", "Diese Verbindung ist vorübergehend gesperrt. Bitte versuchen Sie es später erneut.", true);
                return;
            }
        }

        ShowMessage("Einmalcode bleibt aktiv", "Der eingegebene Code wurde mehrfach nicht akzeptiert.", true);
    }

    /// <summary>
    /// True only while the service is reachable and a gateway exists that reports staging support.
    /// </summary>
    bool IUpdateInstallHost.IsUpdatePreparationSupported =>
        IsServiceAvailable && _preparation is { IsUpdateStagingSupported: true };

    /// <summary>
    /// Uses IsActive, while GetRunningTunnelNames below uses IsRunning, so the two lists need not
    /// match.
    /// </summary>
    IReadOnlyList<string> IUpdateInstallHost.GetTunnelNamesHoldingNetwork()
    {
        return Tunnels.Where(t => t.IsActive).Select(t => t.Name).ToList();
    }

    IReadOnlyList<string> IUpdateInstallHost.GetRunningTunnelNames()
    {
        return Tunnels.Where(t => t.IsRunning).Select(t => t.Name).ToList();
    }

    bool IUpdateInstallHost.ConfirmInstall(UpdateVersion version, IReadOnlyList<string> activeTunnels)
    {
        // Each name is wrapped in German quotation marks and joined with commas, so ["Büro",
        // "Labor"] gives „Büro“, „Labor“.
        static string Quote(IReadOnlyList<string> names)
        {
            return string.Join(", ", names.Select(name => "„" + name + "“"));
        }

        string message = "Version " + version.ToString() + " wird geladen, geprüft und anschließend installiert. ";
        // The wording depends on the count: no connection, one connection, or several connections
        // to drop and restore.
        message += activeTunnels.Count switch
        {
            0 => "SolteVan wird dafür beendet und steht danach wieder zur Verfügung.",
            1 => "Dafür wird die bestehende Verbindung " + Quote(activeTunnels) + " getrennt und SolteVan beendet. Nach der Installation wird sie wieder aufgebaut.",
            _ => "Dafür werden die bestehenden Verbindungen " + Quote(activeTunnels) + " getrennt und SolteVan beendet. Nach der Installation werden sie wieder aufgebaut.",
        };
        message += activeTunnels.Count > 0
            ? "\n\nWenn Sie die Installation abbrechen oder sie fehlschlägt, starten Sie SolteVan bitte selbst wieder — die Verbindungen werden dann wiederhergestellt."
            : "\n\nWenn Sie die Installation abbrechen oder sie fehlschlägt, starten Sie SolteVan bitte selbst wieder.";

        return _dialogs.ShowConfirm("Aktualisierung installieren", message, "Installieren", false);
    }

    Task<UpdatePreparationStatus> IUpdateInstallHost.PrepareUpdateAsync(string expectedVersion, CancellationToken ct)
    {
        // Without a gateway this throws NotSupported instead of returning a faulted task.
        return RequirePreparationGateway().PrepareUpdateAsync(expectedVersion, ct);
    }

    Task<UpdatePreparationStatus> IUpdateInstallHost.GetUpdatePreparationAsync(CancellationToken ct)
    {
        return RequirePreparationGateway().GetUpdatePreparationAsync(ct);
    }

    async Task<bool> IUpdateInstallHost.DisconnectAllAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        // Disconnects the named active tunnels one by one and records failures instead of
        // stopping. Names that are unknown or already inactive are skipped.
        bool ordered = true;
        foreach (string name in names)
        {
            TunnelViewModel? tunnel = FindTunnel(name);
            if (tunnel is not null && tunnel.IsActive)
            {
                try
                {
                    await DisconnectAsync(tunnel).ConfigureAwait(true);
                }
                catch (Exception)
                {
                    ordered = false;
                }
            }
        }

        // Waits for state events to move the tunnels out of the active state, checking every 250
        // ms for at most 40 rounds. Cancellation is only observed during the delay.
        for (int attempt = 0; attempt < DisconnectSettleAttempts && AnyStillActive(); attempt++)
        {
            try
            {
                await Task.Delay(DisconnectSettleInterval, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        // False when any disconnect threw or any named tunnel is still active. Names no longer in
        // Tunnels count as settled.
        return ordered && !AnyStillActive();

        bool AnyStillActive()
        {
            return names.Any(name => FindTunnel(name) is { IsActive: true });
        }
    }

    async Task IUpdateInstallHost.ReconnectAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        // Reconnects one at a time and stops between tunnels once cancellation is requested.
        // ConnectAsync may prompt for one-time codes along the way.
        foreach (string name in names)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            TunnelViewModel? tunnel = FindTunnel(name);
            // Skips tunnels that are missing, already active or in the middle of another
            // operation. A failure is shown and the loop continues.
            if (tunnel is not null && !tunnel.IsActive && !tunnel.IsBusy)
            {
                try
                {
                    await ConnectAsync(tunnel).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
            }
        }
    }

    void IUpdateInstallHost.Report(string title, string message, bool isError)
    {
        ShowMessage(title, message, isError);
    }

    void IUpdateInstallHost.Shutdown()
    {
        // The null check covers running without a WPF Application object.
        Application.Current?.Shutdown();
    }

    private IUpdatePreparationGateway RequirePreparationGateway()
    {
        return _preparation ?? throw new VpnException(
            IpcErrorCode.NotSupported,
            "Diese Installation kann Aktualisierungen nicht selbst vorbereiten. Bitte beziehen Sie das Setup über Ihren Betreuer.",
            null);
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when ExpertMode is switched off. It then resets the selected log and makes
        // sure some tunnel is selected, preferring an active one.
        if (e.PropertyName != nameof(AppSettings.ExpertMode) || Settings.ExpertMode)
        {
            return;
        }

        SelectedTunnel?.ResetLog();
        if (SelectedTunnel is null)
        {
            SelectedTunnel = Tunnels.FirstOrDefault(t => t.IsActive) ?? Tunnels.FirstOrDefault();
        }
    }

    private async void OnAvailabilityChanged(object? sender, EventArgs e)
    {
        IsServiceAvailable = _service.IsAvailable;
        // Raised here as well because the setter raises nothing when availability did not actually
        // change.
        OnPropertiesChanged([nameof(StatusSummary), nameof(StatusSummaryTip)]);

        if (_service.IsAvailable)
        {
            // When the service comes back, the notification is closed, the auto-connect prompt is
            // re-armed and the list is reloaded. An async void handler must catch its own errors.
            IsNotificationOpen = false;
            _autoConnectPromptDone = false;
            try
            {
                await ReloadAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
        else
        {
            // On loss of the service nothing is reloaded. Listeners are still notified of the down
            // state.
            RaiseUpdated();
        }
    }

    private void OnTunnelStateChanged(object? sender, TunnelStateChangedEvent e)
    {
        // Events for names not in Tunnels are ignored.
        TunnelViewModel? tunnel = Tunnels.FirstOrDefault(t => string.Equals(t.Name, e.Name, StringComparison.OrdinalIgnoreCase));
        if (tunnel is null)
        {
            return;
        }

        tunnel.ApplyState(e.State, e.LastError);

        // A failure with error text is announced only for tunnels other than the selected one.
        if (e.State == TunnelState.Failed && !string.IsNullOrWhiteSpace(e.LastError) && !ReferenceEquals(tunnel, SelectedTunnel))
        {
            ShowMessage("Verbindung fehlgeschlagen: " + tunnel.Name, e.LastError, true);
        }

        // A tunnel reaching Running closes a pending restart offer and loads its status without
        // awaiting.
        if (e.State == TunnelState.Running)
        {
            if (NotificationOffersRestart)
            {
                IsNotificationOpen = false;
            }

            LoadStatusAsync(tunnel);
        }

        OnPropertyChanged(nameof(StatusSummary));
        RaiseUpdated();
    }

    /// <summary>
    /// Called without awaiting. The Contains check discards a status that arrives after the tunnel
    /// left the list.
    /// </summary>
    private async void LoadStatusAsync(TunnelViewModel tunnel)
    {
        try
        {
            TunnelStatus status = await _service.GetStatusAsync(tunnel.Name).ConfigureAwait(true);
            if (Tunnels.Contains(tunnel))
            {
                tunnel.ApplyStatus(status);
            }
        }
        catch (Exception)
        {
            // The status is optional; the next poll or state event refreshes it.
        }
    }

    /// <summary>
    /// Any change to the service's list triggers a full reload. Errors are shown because this
    /// handler is async void.
    /// </summary>
    private async void OnTunnelsChanged(object? sender, EventArgs e)
    {
        try
        {
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void OnPollTick(object? sender, EventArgs e)
    {
        if (_disposed || _pollRunning || !_service.IsAvailable)
        {
            return;
        }

        _pollRunning = true;
        try
        {
            // Iterates over a snapshot of running tunnels, because the awaits let events change
            // Tunnels. RefreshRuntimeTexts runs even when the stats sample failed.
            foreach (TunnelViewModel tunnel in Tunnels.Where(t => t.IsRunning).ToList())
            {
                try
                {
                    tunnel.ApplyStats(await _service.GetStatsAsync(tunnel.Name).ConfigureAwait(true));
                }
                catch (Exception)
                {
                    // A missed sample is simply skipped.
                }

                tunnel.RefreshRuntimeTexts();
            }

            // In expert mode the selected tunnel's log is fetched from its LogCursor onward, so
            // each tick appends only what came after the last fetch.
            if (Settings.ExpertMode)
            {
                TunnelViewModel? selected = SelectedTunnel;
                if (selected is not null)
                {
                    try
                    {
                        LogResponse log = await _service.GetLogAsync(selected.Name, selected.LogCursor).ConfigureAwait(true);
                        selected.AppendLog(log);
                    }
                    catch (Exception)
                    {
                        // The log is fetched again with the next tick.
                    }
                }
            }

            OnPropertyChanged(nameof(StatusSummary));
        }
        finally
        {
            _pollRunning = false;
        }
    }

    private void RaiseUpdated()
    {
        TunnelsUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// There is one slot, so each call replaces the previous notification. NotificationFullText is
    /// derived and raised by hand, and IsNotificationOpen is set last so the content is in place
    /// before it opens.
    /// </summary>
    private void ShowNotification(string title, string message, bool isError, bool offerRestart)
    {
        NotificationTitle = title;
        NotificationMessage = message;
        NotificationIsError = isError;
        NotificationOffersRestart = offerRestart;
        OnPropertyChanged(nameof(NotificationFullText));
        IsNotificationOpen = true;
    }
}
