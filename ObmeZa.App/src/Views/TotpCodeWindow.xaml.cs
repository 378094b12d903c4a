using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeZa.App.Views;

/// <summary>
/// Asks for the current six-digit TOTP code. The code is only length-checked here.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class TotpCodeWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>The longest code accepted.</summary>
    private const int MaxCodeLength = 8;

    /// <summary>
    /// <paramref name="errorMessage"/>, when set, shows a hint above the input field - the
    /// caller reopens the dialog with it after a wrong code or an expired window.
    /// </summary>
    public TotpCodeWindow(string title, string message, string? errorMessage)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        // Whitespace-only messages are ignored, so the hint stays collapsed.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ErrorHint.Text = errorMessage;
            ErrorHint.Visibility = Visibility.Visible;
        }

        // A code is always digits: filter typing and pasting alike, then cap the length.
        CodeInput.PreviewTextInput += OnPreviewTextInput;
        DataObject.AddPastingHandler(CodeInput, OnPaste);
        // Focus once the window is actually loaded, not from the constructor.
        Loaded += (_, _) => CodeInput.Focus();
    }

    /// <summary>
    /// The code exactly as typed (digits only); empty when cancelled.
    /// </summary>
    public string Code { get; private set; } = string.Empty;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Filtered again so only digits ever reach Code. Six to eight are accepted, and the box
        // caps at eight.
        var code = Digits(CodeInput.Text);
        if (code.Length < 6)
        {
            // Overwrites the caller's error message in the same hint.
            ErrorHint.Text = "Bitte geben Sie den sechsstelligen Code aus Ihrer Authenticator-App ein.";
            ErrorHint.Visibility = Visibility.Visible;
            CodeInput.Focus();
            return;
        }

        // Code is set only here, so it stays empty unless the dialog ends with true.
        Code = code;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Only ASCII digits through: the TOTP code is digits by definition.
    /// </summary>
    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(static c => char.IsAsciiDigit(c));

    /// <summary>
    /// Pasted text is reduced to its digits before it reaches the box.
    /// </summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        e.CancelCommand();
        // Non-text clipboard content leaves the box unchanged, since the default paste is already
        // cancelled.
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text)
        {
            return;
        }

        // Replaces the whole box rather than inserting at the caret: "12 34 56" becomes "123456",
        // and longer runs are cut to eight digits.
        var digits = Digits(text);
        CodeInput.Text = digits.Length > MaxCodeLength ? digits[..MaxCodeLength] : digits;
        CodeInput.CaretIndex = CodeInput.Text.Length;
    }

    private static string Digits(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var digits = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsAsciiDigit(character))
            {
                digits.Append(character);
            }
        }

        return digits.ToString();
    }
}
