using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeZa.App.Services;
using Wpf.Ui.Controls;

namespace ObmeZa.App.Views;

/// <summary>
/// Asks for the current TOTP code for each of the listed pre-registered auto-connect profiles and
/// connects them in turn, one name at a time.
///
/// The window resolves as <see langword="true"/> once every name has been handled, or as
/// <see langword="false"/> when it is cancelled. A wrong code can be entered again; a profile that
/// is locked or fails otherwise is skipped with a short note beneath it, and the pass carries on
/// with the remaining names.
/// </summary>
[SuppressMessage("Maintainability", "CA1515:Because an application's API isn't typically referenced from outside the assembly, types can be made internal", Justification = "WPF instantiates these view types through BAML and the navigation service.")]
public partial class PendingAutoConnectWindow : FluentWindow
{
    /// <summary>
    /// The longest TOTP code accepted: six digits by default, eight as the largest.
    /// </summary>
    private const int MaxCodeLength = 8;

    /// <summary>
    /// Connected strictly in this order; _index points into it.
    /// </summary>
    private readonly IReadOnlyList<string> _names;
    private readonly Func<string, string, Task<AutoConnectAttemptResult>> _tryConnect;
    /// <summary>
    /// Index of the name on screen; reaching _names.Count means every name has been handled.
    /// </summary>
    private int _index;
    /// <summary>
    /// Counts wrong codes for the current name only. ShowCurrent resets it, and it feeds only the
    /// hint text, with no limit enforced here.
    /// </summary>
    private int _attempts;
    /// <summary>
    /// True while an attempt is awaited; confirm and cancel are ignored meanwhile.
    /// </summary>
    private bool _busy;
    private bool _closed;

    /// <summary>
    /// <paramref name="names"/> are the pre-registered local profile names, and
    /// <paramref name="tryConnect"/> performs one attempt for one of them with the operator's code.
    /// The names are connected one at a time, in the order given, each with its own code.
    /// </summary>
    public PendingAutoConnectWindow(
        IReadOnlyList<string> names,
        Func<string, string, Task<AutoConnectAttemptResult>> tryConnect)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(tryConnect);
        // An empty list would reach the completion branch of ShowCurrent from the constructor,
        // before the window is ever shown as a dialog.
        if (names.Count == 0)
        {
            throw new ArgumentException("Es wurde keine vorgemerkte Verbindung übergeben.", nameof(names));
        }

        _names = names;
        _tryConnect = tryConnect;
        InitializeComponent();
        ApplyWording(names.Count);
        CodeInput.PreviewTextInput += OnPreviewTextInput;
        // A code is always digits, and pasted text does not pass the text input filter, so strip
        // it on paste as well.
        DataObject.AddPastingHandler(CodeInput, OnPaste);
        // Needs InitializeComponent first, since it fills the named controls for the first name.
        ShowCurrent();

        // Bring the window to the front once it is on screen and put the focus into the code box.
        Loaded += (_, _) =>
        {
            // Raising Topmost and dropping it again brings the window above others without leaving
            // it pinned there.
            Topmost = true;
            Activate();
            Topmost = false;
            CodeInput.Focus();
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // A connect already in flight still returns and must not be acted on after the window has
        // gone.
        _closed = true;
        base.OnClosed(e);
    }

    private void ApplyWording(int count)
    {
        if (count == 1)
        {
            Title = "Automatische Verbindung";
            HeadlineText.Text = "Automatische Verbindung";
            IntroText.Text =
                "Diese Verbindung soll beim Systemstart aufgebaut werden und ist mit einem "
                + "Einmalcode geschützt. Bitte geben Sie den aktuellen Code aus Ihrer "
                + "Authenticator-App ein.";
            return;
        }

        Title = "Automatische Verbindungen";
        HeadlineText.Text = "Automatische Verbindungen";
        IntroText.Text =
            "Diese Verbindungen sollen beim Systemstart aufgebaut werden und sind mit einem "
            + "Einmalcode geschützt. Bitte geben Sie den aktuellen Code aus Ihrer "
            + "Authenticator-App ein.";
    }

    private void ShowCurrent()
    {
        // Past the last name the dialog ends with true, unless the window is already closed, where
        // setting DialogResult would throw.
        if (_index >= _names.Count)
        {
            if (!_closed)
            {
                DialogResult = true;
            }

            return;
        }

        // Each name starts its own attempt count.
        _attempts = 0;
        NameText.Text = _names[_index];
        if (_names.Count > 1)
        {
            ProgressText.Text = (_index + 1).ToString(CultureInfo.CurrentCulture)
                + " von " + _names.Count.ToString(CultureInfo.CurrentCulture);
        }
        else
        {
            // The count never changes, so with a single name the progress line stays hidden
            // throughout.
            ProgressText.Visibility = Visibility.Collapsed;
        }

        CodeInput.Clear();
        HideHint();
        CodeInput.Focus();
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (_busy || _index >= _names.Count)
        {
            return;
        }

        // Six to eight digits pass: the box caps typing at eight and OnPaste trims to eight.
        var code = Digits(CodeInput.Text);
        if (code.Length < 6)
        {
            ShowHint("Bitte geben Sie den sechsstelligen Code aus Ihrer Authenticator-App ein.");
            CodeInput.Focus();
            return;
        }

        var name = _names[_index];
        SetBusy(true);
        AutoConnectAttemptResult result;
        try
        {
            // The continuation must return to the UI thread, since everything after it touches
            // controls.
            result = await _tryConnect(name, code).ConfigureAwait(true);
        }
        finally
        {
            // Runs even when the attempt throws, so the controls are enabled again before the
            // exception leaves this async void handler.
            SetBusy(false);
        }

        // The window may have closed while an attempt was in flight; the dialog is no longer
        // waiting for an answer.
        if (_closed)
        {
            return;
        }

        switch (result)
        {
            case AutoConnectAttemptResult.Connected:
                _index++;
                // NoteText is not cleared here, so a note about an earlier skipped name stays on
                // screen.
                ShowCurrent();
                break;
            case AutoConnectAttemptResult.InvalidCode:
                _attempts++;
                CodeInput.Clear();
                ShowHint(
                    "Der Code war nicht korrekt (Versuch "
                    + _attempts.ToString(CultureInfo.CurrentCulture)
                    + "). Bitte geben Sie den aktuell angezeigten Code ein.");
                CodeInput.Focus();
                break;
            case AutoConnectAttemptResult.Locked:
                // Skip this name with a note, then carry on with the rest.
                ShowNote(
                    "„" + name + "“ wurde übersprungen: zu viele Fehlversuche. "
                    + "Sie können es später über die Liste erneut versuchen.");
                _index++;
                ShowCurrent();
                break;
            default:
                // A name that failed otherwise is skipped as well; it does not abort the
                // remaining names.
                ShowNote(
                    "„" + name + "“ konnte nicht verbunden werden. "
                    + "Sie können es später über die Liste erneut versuchen.");
                _index++;
                ShowCurrent();
                break;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        DialogResult = false;
    }

    /// <summary>
    /// The finally in OnConfirm still calls this after the window has closed; the controls are then
    /// left alone.
    /// </summary>
    private void SetBusy(bool value)
    {
        if (_closed)
        {
            return;
        }

        _busy = value;
        ConfirmButton.IsEnabled = !value;
        CancelButton.IsEnabled = !value;
        CodeInput.IsEnabled = !value;
        ConfirmButton.Content = value ? "Verbindet …" : "Verbinden";
    }

    private void ShowHint(string message)
    {
        HintText.Text = message;
        HintText.Visibility = Visibility.Visible;
    }

    private void HideHint() => HintText.Visibility = Visibility.Collapsed;

    private void ShowNote(string message)
    {
        NoteText.Text = message;
        NoteText.Visibility = Visibility.Visible;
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
        // The default paste is cancelled and the whole box is replaced rather than inserted at the
        // caret: "12 34-56" becomes "123456", and "1234567890" becomes "12345678".
        e.CancelCommand();
        // Non-text clipboard content leaves the box unchanged.
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text)
        {
            return;
        }

        var digits = Digits(text);
        CodeInput.Text = digits.Length > MaxCodeLength ? digits[..MaxCodeLength] : digits;
        CodeInput.CaretIndex = CodeInput.Text.Length;
    }

    /// <summary>
    /// Null or empty input gives an empty string. Only '0' to '9' survive, so other Unicode digits
    /// are dropped as well.
    /// </summary>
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
