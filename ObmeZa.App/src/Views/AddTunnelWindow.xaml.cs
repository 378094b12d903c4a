/*
 * Collects input for a new tunnel in one of two modes, chosen by a radio option: plain
 * configuration text that is typed or loaded from a file, or an encrypted file's text together
 * with its password. PickFile and ReadTextFile load files and reject oversized or blank ones
 * through the shared error hint. A picked file also suggests a name when the name box is empty.
 * OnConfirm checks only the active mode and then sets DialogResult. The caller reads the public
 * properties afterwards, since nothing is encrypted or stored here.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObmeZa.App.Views
{
    /// <summary>
    /// Lets the user import a tunnel in two ways: either paste or pick a plain configuration,
    /// which is encrypted and stored, or import an already encrypted file together with the
    /// password that protects it (as exchanged with a client).
    /// </summary>
    public partial class AddTunnelWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Longest name SuggestName returns; longer results are cut to this many characters.
        /// </summary>
        public const int MaxUserNameLength = 28;
        /// <summary>
        /// Size limit in bytes (256 KiB) for files on disk; OnConfirm allows twice this for the
        /// text itself.
        /// </summary>
        private const long MaxConfigBytes = 256 * 1024;

        public AddTunnelWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// IsChecked is bool?, so both an unchecked and an indeterminate option count as plain
        /// mode.
        /// </summary>
        public bool IsEncryptedImport => EncryptedModeOption.IsChecked == true;
        public string ConfigText => ConfigBox.Text;
        /// <summary>
        /// Filled only by OnPickContainerFile, so it stays empty until a file has been read
        /// successfully.
        /// </summary>
        public string ContainerText => _containerText;
        public string ContainerPassword => ContainerPasswordBox.Password;
        public string TunnelName => NameBox.Text;

        private string _containerText = string.Empty;

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            // The handler can run during InitializeComponent, when an initial radio check raises
            // the event before the panels are assigned, so it returns early.
            if (PlainPanel is null || EncryptedPanel is null)
            {
                return;
            }

            var encrypted = IsEncryptedImport;
            PlainPanel.Visibility = encrypted ? Visibility.Collapsed : Visibility.Visible;
            EncryptedPanel.Visibility = encrypted ? Visibility.Visible : Visibility.Collapsed;
            HideError();
        }

        private void OnPickConfigFile(object sender, RoutedEventArgs e)
        {
            var path = PickFile("Konfigurationsdatei auswählen", "Konfigurationsdateien (*.conf)|*.conf|Alle Dateien (*.*)|*.*");
            if (path is null)
            {
                return;
            }

            var content = ReadTextFile(path);
            if (content is null)
            {
                return;
            }

            ConfigBox.Text = content;
            // Only fills an empty name box, so a name the user already typed is kept.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                NameBox.Text = SuggestName(path);
            }

            FileHint.Text = $"Inhalt übernommen aus „{Path.GetFileName(path)}“.";
            HideError();
        }

        private void OnPickContainerFile(object sender, RoutedEventArgs e)
        {
            var path = PickFile("Verschlüsselte Datei auswählen", "Verschlüsselte Konfiguration (*.obmeza)|*.obmeza|Alle Dateien (*.*)|*.*");
            if (path is null)
            {
                return;
            }

            var content = ReadTextFile(path);
            if (content is null)
            {
                return;
            }

            _containerText = content;
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                NameBox.Text = SuggestName(path);
            }

            ContainerHint.Text = $"Datei übernommen: „{Path.GetFileName(path)}“.";
            HideError();
            // Moves focus to the password box, the remaining required input once a file is chosen.
            ContainerPasswordBox.Focus();
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (IsEncryptedImport)
            {
                if (string.IsNullOrWhiteSpace(_containerText))
                {
                    ShowError("Bitte wählen Sie die verschlüsselte Datei (.obmeza) aus.");
                    return;
                }

                if (string.IsNullOrEmpty(ContainerPassword))
                {
                    ShowError("Bitte geben Sie das Kennwort ein, das Sie zur Datei erhalten haben.");
                    ContainerPasswordBox.Focus();
                    return;
                }

                // Measures UTF-8 bytes rather than characters against 524,288 bytes: 300,000 ASCII
                // characters pass, but 300,000 'ä' take 600,000 bytes and are refused.
                if (Encoding.UTF8.GetByteCount(_containerText) > MaxConfigBytes * 2)
                {
                    ShowError("Die Datei ist zu groß für eine Konfiguration.");
                    return;
                }

                // Setting DialogResult closes the modal window and makes ShowDialog return true to
                // the caller.
                DialogResult = true;
                return;
            }

            if (string.IsNullOrWhiteSpace(ConfigBox.Text))
            {
                ShowError("Bitte wählen Sie eine Datei aus oder fügen Sie einen Konfigurationstext ein.");
                return;
            }

            // Pasted text never passes through ReadTextFile, so this is its only size check.
            if (Encoding.UTF8.GetByteCount(ConfigBox.Text) > MaxConfigBytes * 2)
            {
                ShowError("Der Konfigurationstext ist zu lang.");
                return;
            }

            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private string? PickFile(string title, string filter)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns bool?, so a cancelled dialog yields null, which both pick
            // handlers treat as nothing to do.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private string? ReadTextFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Checks the size on disk before reading, so oversized files are never loaded into
                // memory.
                if (info.Length > MaxConfigBytes)
                {
                    ShowError("Diese Datei ist zu groß für eine Konfiguration.");
                    return null;
                }

                var content = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(content))
                {
                    ShowError("Die gewählte Datei ist leer.");
                    return null;
                }

                return content;
            }
            catch (Exception)
            {
                // Any failure, such as denied access or a file removed after picking, becomes an
                // error message and a null result instead of an exception.
                ShowError("Die Datei konnte nicht gelesen werden. Bitte prüfen Sie die Berechtigungen.");
                return null;
            }
        }

        private void ShowError(string message)
        {
            ErrorHint.Text = message;
            ErrorHint.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a safe, short display name from a file name, e.g. "ExampleLab Alice.conf"
        /// becomes "ExampleLabAlice".
        /// </summary>
        private static string SuggestName(string path)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            var builder = new StringBuilder(stem.Length);
            foreach (var character in stem)
            {
                // Keeps ASCII letters, digits and _ - . = +; spaces, umlauts and all other
                // characters are dropped.
                if (char.IsAsciiLetterOrDigit(character) || character is '_' or '-' or '.' or '=' or '+')
                {
                    builder.Append(character);
                }
            }

            // Strips outer dots and then cuts to 28 characters, so "..my.tunnel.." becomes
            // "my.tunnel"; a stem with no kept characters gives an empty string.
            var result = builder.ToString().Trim('.');
            return result.Length <= MaxUserNameLength ? result : result[..MaxUserNameLength];
        }
    }
}
