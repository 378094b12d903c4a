using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ObmeZa.App.Services;
using ObmeZa.App.ViewModels;
using Wpf.Ui.Controls;

namespace ObmeZa.App.Views;

/// <summary>
/// A profile's local option page.
/// </summary>
/// <remarks>
/// The window is bound to the <see cref="TunnelViewModel"/>. Only setting up the one-time code is
/// not performed here: the dialog returns that choice and the caller performs it.
/// </remarks>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class TunnelOptionsWindow : FluentWindow
{
    public TunnelOptionsWindow(TunnelViewModel tunnel)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        InitializeComponent();
        DataContext = tunnel;
        // The title is built once from the name. The XAML heading is bound and follows later
        // renames, but the title does not.
        Title = "Verbindungseinstellungen — " + tunnel.Name;
    }

    /// <summary>The choice made, for the caller to perform if the dialog has a result.</summary>
    public TunnelOptionsAction Action { get; private set; }

    private void OnConfigureTotp(object sender, RoutedEventArgs e)
    {
        // Only this path sets Action and a true result, so Action counts only when the dialog
        // returns true.
        Action = TunnelOptionsAction.ConfigureTotp;
        DialogResult = true;
    }

    /// <summary>
    /// Closing without a DialogResult makes ShowDialog return false and leaves Action at its
    /// default.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
