using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeZa.App.Services;
using ObmeZa.Shared;

namespace ObmeZa.App.Views;

/// <summary>
/// One-time TOTP enrollment. The authenticator secret is only displayed (as QR code and as
/// text), never stored here; confirmation hands the typed proof code back to the caller.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class TotpSetupWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>The longest code accepted.</summary>
    private const int MaxCodeLength = 8;

    /// <summary>
    /// The secret from the setup material; it feeds the copy action and is never stored or
    /// persisted.
    /// </summary>
    private readonly string _secret;

    public TotpSetupWindow(
        string tunnelName,
        TotpSetupResponse setup,
        string? errorMessage)
    {
        ArgumentNullException.ThrowIfNull(setup);
        InitializeComponent();
        // A null secret becomes empty, so the formatting and the copy action always get a string.
        _secret = setup.Secret ?? string.Empty;

        HeadlineText.Text = "Einmalcode für „" + tunnelName + "“";
        SecretBox.Text = FormatSecret(_secret);

        // qr is null when the URI is blank or when QrCode.CreateImage returns no image; both lead
        // to the fallback hint.
        var qr = string.IsNullOrWhiteSpace(setup.OtpAuthUri) ? null : QrCode.CreateImage(setup.OtpAuthUri);
        if (qr is null)
        {
            // Without a QR code the secret stays enterable by hand.
            QrFrame.Visibility = Visibility.Collapsed;
            QrFallbackHint.Visibility = Visibility.Visible;
        }
        else
        {
            QrImage.Source = qr;
        }

        // Whitespace-only messages are ignored, so the hint stays collapsed.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ErrorHint.Text = errorMessage;
            ErrorHint.Visibility = Visibility.Visible;
        }

        CodeInput.PreviewTextInput += OnPreviewTextInput;
        DataObject.AddPastingHandler(CodeInput, OnPaste);
    }

    /// <summary>
    /// The code exactly as typed (digits only); empty when cancelled.
    /// </summary>
    public string Code { get; private set; } = string.Empty;

    private void OnCopySecret(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the raw secret, without the grouping spaces shown in SecretBox.
            Clipboard.SetText(_secret);
        }
        catch (Exception)
        {
            // The clipboard can be busy or unavailable in remote sessions; the secret stays
            // selectable in the box for manual transfer.
            ErrorHint.Text = "Das Kopieren in die Zwischenablage hat nicht geklappt. Bitte tippen Sie das Geheimnis ab.";
            // Reuses ErrorHint and replaces any caller message shown there.
            ErrorHint.Visibility = Visibility.Visible;
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Six to eight digits are accepted; the box caps at eight.
        var code = Digits(CodeInput.Text);
        if (code.Length < 6)
        {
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

    /// <summary>Groups of four characters: "ABCD EFGH ..." so the secret can be told apart by eye.</summary>
    private static string FormatSecret(string secret)
    {
        // Capacity is the length plus one space per four characters: 10 characters give 12,
        // exactly the length of "ABCD EFGH IJ".
        var grouped = new StringBuilder(secret.Length + (secret.Length / 4));
        for (var i = 0; i < secret.Length; i++)
        {
            // A space goes before every fourth character except the first, so the last group may
            // be shorter than four.
            if (i > 0 && i % 4 == 0)
            {
                grouped.Append(' ');
            }

            grouped.Append(secret[i]);
        }

        return grouped.ToString();
    }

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
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text)
        {
            return;
        }

        // "12 34 56" becomes "123456", and longer runs are cut to eight digits; the whole box is
        // replaced.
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
