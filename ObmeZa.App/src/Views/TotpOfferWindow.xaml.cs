using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ObmeZa.App.Views;

/// <summary>
/// A short invitation into the profile's own option dialog (<see cref="TunnelOptionsWindow"/>).
/// Declining closes this invitation and nothing else.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class TotpOfferWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <param name="tunnelName">The profile in question, for the body text ("Verbindung «…»").</param>
    public TotpOfferWindow(string tunnelName)
    {
        InitializeComponent();
        // The name appears verbatim between the German quotation marks.
        TunnelText.Text = "Verbindung „" + tunnelName + "“";
        // The skip button takes the focus first.
        Loaded += (_, _) => SkipButton.Focus();
    }

    /// <summary>
    /// The operator chose to open the profile's option dialog: the dialog result is true.
    /// </summary>
    private void OnConfigure(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Escape ends here too through IsCancel; only a true result means the option dialog was
    /// requested.
    /// </summary>
    private void OnSkip(object sender, RoutedEventArgs e) => DialogResult = false;
}
