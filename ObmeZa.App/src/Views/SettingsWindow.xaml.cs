using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ObmeZa.App.Views;

/// <summary>
/// Einstellungsfenster: allgemeine Optionen, darunter der Autostart mit Windows.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class SettingsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Height the window chrome (title bar plus its thin bottom bar) takes away from the
    /// work area when capping the content pane.
    /// </summary>
    private const double ChromeHeight = 110;

    /// <summary>
    /// Smallest content height the cap shrinks towards, so a tiny work area never
    /// produces an unusable window (the scroll viewer keeps scrolling anyway).
    /// </summary>
    private const double MinContentHeight = 240;

    /// <summary>
    /// Set only while SyncAutostart writes the view model.
    /// </summary>
    private bool _syncingAutostart;

    public SettingsWindow(ViewModels.SettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        LimitToWorkArea();
        // StateChanged is static. OnWindowClosed removes this handler again; otherwise the event
        // would keep the closed window reachable.
        Services.AutostartRegistration.StateChanged += OnAutostartStateChanged;
        Activated += OnWindowActivated;
        Closed += OnWindowClosed;
        // Runs after DataContext is set, which SyncAutostart requires, so the toggle opens showing
        // the registered state.
        SyncAutostart();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        Services.AutostartRegistration.StateChanged -= OnAutostartStateChanged;
        Activated -= OnWindowActivated;
        Closed -= OnWindowClosed;
    }

    // The autostart state lives outside the window, so it is reconciled when the window gains
    // focus and whenever the shared state changes while the window is open.
    private void OnWindowActivated(object? sender, EventArgs e) => SyncAutostart();

    private void OnAutostartStateChanged(object? sender, EventArgs e)
    {
        // StateChanged may be raised off the UI thread; the sync then runs later through the
        // dispatcher.
        if (Dispatcher.CheckAccess())
        {
            SyncAutostart();
        }
        else
        {
            _ = Dispatcher.BeginInvoke((Action)SyncAutostart);
        }
    }

    private void SyncAutostart()
    {
        if (_syncingAutostart || DataContext is not ViewModels.SettingsViewModel viewModel)
        {
            return;
        }

        var state = Services.AutostartRegistration.GetState();
        // The notice is updated before the early return below, so it follows the state even when
        // the toggle already matches.
        AutostartOtherTargetNotice.Visibility = state == Services.AutostartState.OtherTarget
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Only a fully effective autostart counts as on.
        var enabled = state == Services.AutostartState.Enabled;
        if (viewModel.AutostartWithWindows == enabled)
        {
            return;
        }

        // The guard keeps the property change from re-entering this sync.
        _syncingAutostart = true;
        try
        {
            viewModel.AutostartWithWindows = enabled;
        }
        finally
        {
            _syncingAutostart = false;
        }
    }

    /// <summary>
    /// Caps the content pane to the actual display work area: a window larger than the
    /// screen would otherwise keep its bottom bar - and with it the close button - out of reach.
    /// </summary>
    private void LimitToWorkArea()
    {
        try
        {
            // A work area of 700 gives 590, below the XAML cap of 640, so the pane is capped at
            // 590. A work area of 300 gives 190, which is raised to 240. The cap is only ever
            // lowered.
            var available = SystemParameters.WorkArea.Height - ChromeHeight;
            if (available < ContentPane.MaxHeight)
            {
                ContentPane.MaxHeight = Math.Max(MinContentHeight, available);
            }
        }
        catch (Exception)
        {
            // SystemParameters can be unavailable in headless/remote sessions; the fixed
            // height default stays in charge then.
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
