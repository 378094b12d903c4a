using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using ObmeZa.App.Services;
using ObmeZa.App.ViewModels;
using ObmeZa.App.Views;

namespace ObmeZa.App;

/// <summary>
/// The start: loads the settings, joins the service connection, dialogs, updater and main view
/// model, shows the main window (or only the tray icon with <c>--minimized</c>) and sets them going.
/// </summary>
public partial class App : Application
{
    private VpnConnectionService? _service;
    private UpdateCoordinator? _updates;
    private MainViewModel? _viewModel;
    private MainWindow? _window;
    private TaskbarIcon? _tray;
    private bool _exiting;

    /// <summary>
    /// As async void, everything after the first await runs later on the dispatcher, after the
    /// window is already shown or the program is already in the tray.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = AppSettings.Load();
        _service = new VpnConnectionService();
        var dialogs = new DialogService();
        _updates = new UpdateCoordinator(settings, Dispatcher);
        // The service object is passed twice: once as the connection and once as the update
        // preparation gateway.
        _viewModel = new MainViewModel(_service, dialogs, Dispatcher, settings, _updates, _service);
        _window = new MainWindow(_viewModel);
        dialogs.Owner = _window;
        MainWindow = _window;
        // Closing is intercepted so that closing the window only hides it (see
        // OnMainWindowClosing).
        _window.Closing += OnMainWindowClosing;

        CreateTrayIcon();
        _viewModel.TunnelsUpdated += (_, _) => UpdateTrayIcon();
        _viewModel.RestartRequested += (_, _) => Restart();
        _updates.NotificationRequested += (_, notification) =>
            _tray?.ShowNotification(notification.Title, notification.Message);

        // With --minimized the window is created but never shown, so the tray icon is the only way
        // in.
        if (!AutostartRegistration.HasMinimizedSwitch(e.Args))
        {
            _window.Show();
        }

        // Update checks start before the service connection is awaited, so an unreachable service
        // does not hold them up.
        _updates.Start();
        await _viewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        _updates?.Dispose();
        _service?.Dispose();
        _tray?.Dispose();
        base.OnExit(e);
    }

    private void CreateTrayIcon()
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem("Öffnen", ShowMainWindow));
        menu.Items.Add(MenuItem("Aktualisierungshinweis anzeigen", () =>
        {
            _updates?.RevealUpdateNotice();
            ShowMainWindow();
        }));
        menu.Items.Add(MenuItem("Beenden", ExitApplication));
        _tray = new TaskbarIcon { ContextMenu = menu };
        _tray.TrayMouseDoubleClick += (_, _) => ShowMainWindow();
        UpdateTrayIcon();
        // This creates the icon right away instead of waiting for a window, which with --minimized
        // never appears.
        _tray.ForceCreate(false);
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>The icon shows whether a connection is up; the tooltip names it.</summary>
    private void UpdateTrayIcon()
    {
        if (_tray is null || _viewModel is null)
        {
            return;
        }

        _tray.IconSource = _viewModel.Tunnels.Any(t => t.IsRunning)
            ? BrandingAssets.TrayConnected
            : BrandingAssets.TrayDisconnected;
        _tray.ToolTipText = "SolteVan — " + _viewModel.StatusSummary;
    }

    private void ShowMainWindow()
    {
        _window?.Show();
        // Show alone leaves a minimized window minimized.
        if (_window?.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window?.Activate();
    }

    /// <summary>Closing the window keeps the program in the tray; only Beenden ends it.</summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            _window?.Hide();
        }
    }

    private void ExitApplication()
    {
        // This flag must be set before Shutdown, so the window's Closing handler lets it close
        // instead of hiding it.
        _exiting = true;
        Shutdown();
    }

    private void Restart()
    {
        if (Environment.ProcessPath is { } path)
        {
            // The new instance is started before this one exits, without the --minimized switch,
            // so it opens its window. Only the process handle is released here.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })?.Dispose();
        }

        ExitApplication();
    }
}
