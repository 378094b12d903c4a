/*
 * Enumerates update display states, from NotConfigured through LaunchingInstaller, plus Failed.
 */
namespace ObmeZa.App.Services;

public enum UpdateUiState
{
    NotConfigured,
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Preparing,
    ReadyToInstall,
    LaunchingInstaller,
    Failed,
}
