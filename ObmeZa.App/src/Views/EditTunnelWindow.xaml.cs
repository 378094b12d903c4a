/*
 * Modal dialog for replacing a stored tunnel's configuration text, which the user can load from a
 * .conf file, generate as a template from the stored structural values, or type in. The
 * constructor fills read-only summary fields from the TunnelDetail and keeps it for the template.
 * OnPickFile and OnInsertTemplate both write into ConfigBox, and OnConfirm checks that text before
 * closing with DialogResult true. The caller then reads ConfigText. All feedback goes through the
 * single ErrorHint element, which ShowError and HideError toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using ObmeZa.App.Services;
using ObmeZa.Shared;
using Wpf.Ui.Controls;

namespace ObmeZa.App.Views;

/// <summary>
/// Dialogfenster zum Austausch der Konfiguration eines gespeicherten Tunnels.
///
/// Das Fenster bearbeitet ausschließlich Konfigurationstext. Von den
/// gespeicherten Schlüsseln zeigt es nur den Fingerabdruck an.
/// </summary>
public partial class EditTunnelWindow : FluentWindow
{
    /// <summary>Höchstgröße einer nutzbaren WireGuard-Konfiguration.</summary>
    private const long MaxConfigBytes = 256 * 1024;
    private const string KeyPlaceholder = "BITTE_EINTRAGEN";

    private readonly TunnelDetail _detail;

    public EditTunnelWindow(TunnelDetail detail)
    {
        _detail = detail;
        InitializeComponent();

        HeadlineText.Text = detail.Summary.Name;

        // Strukturelles Profil, nichts Geheimes: bisherige Adressen, DNS,
        // erlaubte IPs und der Fingerabdruck des Peer-Schlüssels.
        AddressesText.Text = Formatting.List(detail.Addresses);
        DnsText.Text = Formatting.List(detail.Dns);
        // The summary shows only the first peer, and shows "—" when there are no peers.
        var peer = detail.Peers.Count > 0 ? detail.Peers[0] : null;
        AllowedIpsText.Text = peer is null ? "—" : Formatting.List(peer.AllowedIps);
        FingerprintText.Text = peer is null ? "—" : Formatting.Optional(peer.PublicKeyFingerprint);
    }

    /// <summary>Konfigurationstext, wie ihn die Aufrufer-Seite nötig hat.</summary>
    public string ConfigText => ConfigBox.Text;

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        // Die Oberfläche öffnet die Datei selbst und übernimmt nur den Text.
        var dialog = new OpenFileDialog
        {
            Title = "Neue Konfigurationsdatei auswählen",
            Filter = "Konfigurationsdateien (*.conf)|*.conf|Alle Dateien (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        // ShowDialog returns a bool?, so a cancelled or closed dialog (false or null) leaves the
        // box and any hint untouched.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var info = new FileInfo(dialog.FileName);
            // The limit is 262144 bytes and the comparison is strict, so a file of exactly that
            // size is still read. A larger file is rejected before anything is read, and the box
            // keeps its old text.
            if (info.Length > MaxConfigBytes)
            {
                ShowError("Diese Datei ist zu groß für eine WireGuard-Konfiguration.");
                return;
            }

            ConfigBox.Text = File.ReadAllText(dialog.FileName);
            // Success clears any earlier hint, for example the placeholder notice left by a
            // template.
            HideError();
        }
        catch (Exception)
        {
            // The catch covers the path lookup, the length query and the read. On any failure, the
            // current text stays as it was.
            ShowError("Die Datei konnte nicht gelesen werden. Bitte prüfen Sie die Berechtigungen.");
        }
    }

    private void OnInsertTemplate(object sender, RoutedEventArgs e)
    {
        // Ausschließlich die strukturellen Felder. Schlüssel müssen weiterhin
        // von Hand eingetragen werden.
        var builder = new StringBuilder();
        builder.AppendLine("# Vorlage aus den gespeicherten Werten — Schlüssel bitte eintragen.");
        builder.AppendLine("[Interface]");
        builder.AppendLine("PrivateKey = " + KeyPlaceholder);
        if (_detail.Addresses.Count > 0)
        {
            builder.AppendLine("Address = " + string.Join(", ", _detail.Addresses));
        }
        if (_detail.Dns.Count > 0 || _detail.SearchDomains.Count > 0)
        {
            var dns = _detail.Dns.Concat(_detail.SearchDomains);
            builder.AppendLine("DNS = " + string.Join(", ", dns));
        }
        if (_detail.Mtu is not null)
        {
            builder.AppendLine("MTU = " + _detail.Mtu);
        }
        if (_detail.ListenPort is not null)
        {
            builder.AppendLine("ListenPort = " + _detail.ListenPort);
        }
        foreach (var peer in _detail.Peers)
        {
            // Der Öffentliche Schlüssel des bisherigen Peers wird NICHT vorbedruckt:
            // Ein eingefügtes Profil soll eine bewusste eigene Eingabe bleiben, keine
            // Wiederholung der gespeicherten Daten.
            builder.AppendLine();
            builder.AppendLine("[Peer]");
            // The fingerprint is written as a comment line, so the user can still match the peer
            // to the key it replaces.
            builder.AppendLine("# Fingerabdruck des bisherigen Schlüssels: " + peer.PublicKeyFingerprint);
            builder.AppendLine("PublicKey = " + KeyPlaceholder);
            if (peer.HasPresharedKey)
            {
                builder.AppendLine("PresharedKey = " + KeyPlaceholder);
            }
            if (peer.AllowedIps.Count > 0)
            {
                builder.AppendLine("AllowedIPs = " + string.Join(", ", peer.AllowedIps));
            }
            if (!string.IsNullOrWhiteSpace(peer.Endpoint))
            {
                builder.AppendLine("Endpoint = " + peer.Endpoint);
            }
            if (peer.PersistentKeepalive is not null)
            {
                builder.AppendLine("PersistentKeepalive = " + peer.PersistentKeepalive);
            }
        }
        ConfigBox.Text = builder.ToString();
        // The notice reuses the error hint. OnConfirm will refuse the text until every placeholder
        // is gone.
        ShowError("Die Vorlage enthält Platzhalter — ersetzen Sie „" + KeyPlaceholder + "“ durch die echten Schlüssel.");
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ConfigBox.Text))
        {
            ShowError("Bitte hinterlegen Sie eine vollständige Konfiguration.");
            return;
        }
        // The search is ordinal, so only the exact uppercase spelling is caught.
        if (ConfigBox.Text.Contains(KeyPlaceholder, StringComparison.Ordinal))
        {
            ShowError("Die Konfiguration enthält noch Platzhalter. Bitte tragen Sie die Schlüssel ein.");
            return;
        }

        // Obergrenze für den Konfigurationstext (512 KiB), damit die
        // Rückmeldung aus dem Dialog heraus kommt.
        if (Encoding.UTF8.GetByteCount(ConfigBox.Text) > 512 * 1024)
        {
            ShowError("Der Konfigurationstext ist zu lang.");
            return;
        }

        // Setting DialogResult closes the modal window. ConfigText reads the box live, so its
        // value means something only after a true result.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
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
}
