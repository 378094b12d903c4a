/*
 * Opens the application's modal windows and turns what the user entered into return values, with
 * null or false standing for a cancel. Every method builds its window, passes it to PrepareOwner
 * and then blocks in ShowDialog. PrepareOwner centres the window on Owner when that window is
 * visible, and on the screen otherwise. AddTunnelResult carries either plain configuration text or
 * an encrypted container with its password, as set by its two factory methods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ObmeZa.App.Views;

namespace ObmeZa.App.Services;

public sealed class AddTunnelResult
{
   private AddTunnelResult(string? configText, string? containerText, string? password, string? name)
   {
      ConfigText = configText;
      ContainerText = containerText;
      Password = password;
      Name = name;
   }

   public string? ConfigText { get; }

   public string? ContainerText { get; }

   public string? Password { get; }

   /// <summary>
   /// Derived from the container text. FromContainer is expected to receive non-null text, so its
   /// results report true and FromConfig results report false.
   /// </summary>
   public bool IsEncrypted => ContainerText is not null;

   public string? Name { get; }

   public static AddTunnelResult FromConfig(string configText, string? name) => new(configText, null, null, name);

   public static AddTunnelResult FromContainer(string containerText, string? password, string? name) => new(null, containerText, password, name);
}

public sealed class DialogService : IDialogService
{
   /// <summary>
   /// Read each time a dialog opens, so changing it affects only dialogs opened afterwards.
   /// </summary>
   public Window? Owner { get; set; }

   /// <returns>Tunnel data that was entered, or null when the user cancelled.</returns>
   public AddTunnelResult? ShowAddTunnel()
   {
      var window = new AddTunnelWindow();
      PrepareOwner(window);
      // ShowDialog returns a nullable bool, and anything other than true is treated as a cancel.
      if (window.ShowDialog() != true)
         return null;

      // A blank name becomes null; otherwise surrounding whitespace is trimmed.
      var name = string.IsNullOrWhiteSpace(window.TunnelName) ? null : window.TunnelName.Trim();
      // Confirming with blank container text returns null, the same as cancelling. The password is
      // passed on even when it is null.
      if (window.IsEncryptedImport)
         return !string.IsNullOrWhiteSpace(window.ContainerText) ? AddTunnelResult.FromContainer(window.ContainerText, window.ContainerPassword, name) : null;

      return !string.IsNullOrWhiteSpace(window.ConfigText) ? AddTunnelResult.FromConfig(window.ConfigText, name) : null;
   }

   /// <returns>The replacement configuration text, or null when the user cancelled.</returns>
   public string? ShowReplaceConfig(Shared.TunnelDetail detail)
   {
      var window = new EditTunnelWindow(detail);
      PrepareOwner(window);
      // Confirming with blank configuration text is treated like a cancel.
      if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.ConfigText))
         return null;
      return window.ConfigText;
   }

   public bool ShowConfirm(string title, string message, string confirmText, bool destructive)
   {
      var window = new ConfirmWindow(title, message, confirmText, "Abbrechen", destructive);
      PrepareOwner(window);
      return window.ShowDialog() == true;
   }

   public void ShowInfo(string title, string message)
   {
      // Passes null as the cancel text and false for destructive. The dialog result is not used.
      var window = new ConfirmWindow(title, message, "OK", null, false);
      PrepareOwner(window);
      window.ShowDialog();
   }

   public void ShowAbout()
   {
      var window = new AboutWindow();
      PrepareOwner(window);
      window.ShowDialog();
   }

   public void ShowSettings(AppSettings settings, UpdateCoordinator updates)
   {
      var window = new SettingsWindow(new ViewModels.SettingsViewModel(settings, updates));
      PrepareOwner(window);
      window.ShowDialog();
   }

   public TunnelOptionsAction ShowTunnelOptions(ViewModels.TunnelViewModel tunnel)
   {
      var window = new TunnelOptionsWindow(tunnel);
      PrepareOwner(window);
      window.ShowDialog();
      // Action is read after the window has closed, whatever ShowDialog returned.
      return window.Action;
   }

   /// <returns>The password, or null when the user cancelled.</returns>
   public string? ShowPasswordPrompt(string message, string? errorMessage)
   {
      var window = new PasswordPromptWindow(message, errorMessage);
      PrepareOwner(window);
      return window.ShowDialog() == true ? window.Password : null;
   }

   /// <summary>Asks for the six-digit verification code of the tunnel login's authenticator app.</summary>
   /// <returns>The code, or null when the user cancelled.</returns>
   public string? ShowTotpCode(string title, string message, string? errorMessage)
   {
      var window = new TotpCodeWindow(title, message, errorMessage);
      PrepareOwner(window);
      return window.ShowDialog() == true ? window.Code : null;
   }

   /// <summary>Shows the setup data of a freshly provisioned key together with the verification field for its first code.</summary>
   public string? ShowTotpSetup(string tunnelName, Shared.TotpSetupResponse setup, string? errorMessage)
   {
      var window = new TotpSetupWindow(tunnelName, setup, errorMessage);
      PrepareOwner(window);
      return window.ShowDialog() == true ? window.Code : null;
   }

   public bool AskTotpSetup(string tunnelName)
   {
      var window = new TotpOfferWindow(tunnelName);
      PrepareOwner(window);
      return window.ShowDialog() == true;
   }

   public void ShowPendingAutoConnect(IReadOnlyList<string> names, Func<string, string, Task<AutoConnectAttemptResult>> tryConnect)
   {
      // An empty list returns without opening any window.
      if (names.Count == 0)
         return;

      var window = new PendingAutoConnectWindow(names, tryConnect);
      PrepareOwner(window);
      // Visible in the taskbar so the dialog is never an invisible blocker behind the app.
      window.ShowInTaskbar = true;
      window.ShowDialog();
   }

   private void PrepareOwner(Window window)
   {
      // An owner that exists but is hidden is not assigned, and the dialog is centred on the
      // screen instead.
      if (Owner is not null && Owner.IsVisible)
      {
         window.Owner = Owner;
         window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
      else
      {
         window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      }
   }
}
