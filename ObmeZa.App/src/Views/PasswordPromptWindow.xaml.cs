/*
 * Modal password prompt that can open with an error hint already showing. It exposes the entered
 * text through Password only after a non-empty confirmation.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace ObmeZa.App.Views;

/// <summary>
/// Modales Fenster zur Kennworteingabe mit optionalem Fehlerhinweis.
/// </summary>
public partial class PasswordPromptWindow : FluentWindow
{
    public string Password { get; private set; } = string.Empty;

    public PasswordPromptWindow(string message, string? errorMessage)
    {
        InitializeComponent();

        MessageText.Text = message;
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ErrorHint.Text = errorMessage;
            ErrorHint.Visibility = Visibility.Visible;
        }

        // Focus waits until Loaded, when the input box has been laid out and can take focus.
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Only an empty password is rejected, so a password made only of whitespace is accepted.
        if (string.IsNullOrEmpty(PasswordInput.Password))
        {
            ErrorHint.Text = "Bitte geben Sie das Kennwort ein.";
            ErrorHint.Visibility = Visibility.Visible;
            PasswordInput.Focus();
            return;
        }

        // Password stays empty unless the user confirms.
        Password = PasswordInput.Password;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
