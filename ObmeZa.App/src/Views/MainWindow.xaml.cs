using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ObmeZa.App.Services;
using ObmeZa.App.ViewModels;

namespace ObmeZa.App.Views;

/// <summary>
/// The main window over <see cref="MainViewModel"/>. It remembers its size separately for the
/// normal and the expert mode in <see cref="AppSettings"/>.
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly AppSettings _settings;

    public MainWindow(MainViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        _settings = viewModel.Settings;
        ApplyRememberedSize();
        _settings.PropertyChanged += OnSettingsChanged;
        Closing += (_, _) => RememberSize(_settings.ExpertMode);
    }

    /// <summary>A double-click on a tunnel connects or disconnects it.</summary>
    private async void OnTunnelDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TunnelViewModel tunnel } && DataContext is MainViewModel viewModel)
        {
            await viewModel.ToggleAsync(tunnel);
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppSettings.ExpertMode))
        {
            return;
        }

        // The size so far belongs to the mode that was just left.
        RememberSize(!_settings.ExpertMode);
        ApplyRememberedSize();
    }

    private void ApplyRememberedSize()
    {
        var size = _settings.ExpertMode ? _settings.ExpertWindowSize : _settings.NormalWindowSize;
        if (!size.IsEmpty)
        {
            Width = size.Width;
            Height = size.Height;
        }
    }

    private void RememberSize(bool expertMode)
    {
        if (WindowState != WindowState.Normal || !IsLoaded)
        {
            return;
        }

        var size = new Size(ActualWidth, ActualHeight);
        if (expertMode)
        {
            _settings.ExpertWindowSize = size;
        }
        else
        {
            _settings.NormalWindowSize = size;
        }
    }
}
