using ObmeZa.App.ViewModels;
using ObmeZa.Shared;

namespace ObmeZa.App.Services;

public interface IDialogService
{
    AddTunnelResult ShowAddTunnel();

    /// <summary>
    /// The contract allows a null return, so callers must check it before using the string.
    /// </summary>
    string? ShowReplaceConfig(TunnelDetail detail);

    bool ShowConfirm(string title, string message, string confirmText, bool destructive);

    void ShowInfo(string title, string message);

    void ShowAbout();

    void ShowSettings(AppSettings settings, UpdateCoordinator updates);

    TunnelOptionsAction ShowTunnelOptions(TunnelViewModel tunnel);

    string? ShowPasswordPrompt(string message, string? errorMessage);

    /// <summary>
    /// errorMessage and the returned code may both be null, so every caller must handle a null
    /// result.
    /// </summary>
    string? ShowTotpCode(string title, string message, string? errorMessage);

    string? ShowTotpSetup(string tunnelName, TotpSetupResponse setup, string? errorMessage);

    bool AskTotpSetup(string tunnelName);

    // Session-start auto-connect review. Presents the candidate tunnels.
    // Connect attempts go through the supplied callback
    // (name, code) → result.
    void ShowPendingAutoConnect(
        IReadOnlyList<string> names,
        Func<string, string, Task<AutoConnectAttemptResult>> tryConnect);
}

// Outcome of one review attempt, reported by the connect callback.
public enum AutoConnectAttemptResult
{
    Connected,
    InvalidCode,
    Locked,
    Failed,
}

public enum TunnelOptionsAction
{
    None,
    ConfigureTotp
}
