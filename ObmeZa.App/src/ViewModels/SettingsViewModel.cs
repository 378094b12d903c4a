using ObmeZa.App.Mvvm;
using ObmeZa.App.Services;

namespace ObmeZa.App.ViewModels;

/// <summary>
/// Holds the settings shown on the settings page and synchronizes the ones that live outside the
/// window, such as the Windows sign-in entry.
/// Halts die in der Einstellungsseite angezeigten Werte und gleicht jene ab, die außerhalb des
/// Fensters liegen, etwa den Windows-Eintrag.
/// </summary>
public sealed class SettingsViewModel : ObservableObject {
    private readonly AppSettings _settings;
    private bool _autostartWithWindows;
    private string _statusMessage = string.Empty;

    public SettingsViewModel(AppSettings settings, UpdateCoordinator updates) {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Updates = updates ?? throw new ArgumentNullException(nameof(updates));
        // Read from the actual sign-in entry rather than from stored settings, so the page shows
        // what Windows will really do.
        _autostartWithWindows = AutostartRegistration.IsEnabled();
    }

    public UpdateCoordinator Updates { get; }

    public bool AutomaticallyCheckForUpdates {
        get => _settings.AutomaticallyCheckForUpdates;
        set {
            if (_settings.AutomaticallyCheckForUpdates != value) {
                _settings.AutomaticallyCheckForUpdates = value;
                OnPropertyChanged(nameof(AutomaticallyCheckForUpdates));
            }
        }
    }

    public bool ExpertMode {
        get => _settings.ExpertMode;
        set {
            if (_settings.ExpertMode != value) {
                _settings.ExpertMode = value;
                OnPropertyChanged(nameof(ExpertMode));
            }
        }
    }

    public bool AutostartWithWindows {
        get => _autostartWithWindows;
        set {
            if (_autostartWithWindows == value) {
                return;
            }

            // Both branches write the same out variable, so the failure message below comes from
            // whichever call ran.
            if (value
                    ? AutostartRegistration.TryEnable(_settings.StartMinimized, out var enableError)
                    : AutostartRegistration.TryDisable(out enableError)) {
                _autostartWithWindows = value;
                StatusMessage = string.Empty;
            } else {
                StatusMessage = enableError ?? "Die Einstellung konnte nicht übernommen werden.";
            }

            // Raised even when the change failed, so a bound checkbox that already flipped reads
            // the unchanged value back and reverts.
            OnPropertyChanged(nameof(AutostartWithWindows));
        }
    }

    public bool StartMinimized {
        get => _settings.StartMinimized;
        set {
            if (_settings.StartMinimized == value) {
                return;
            }

            _settings.StartMinimized = value;

            // The start-up parameter is part of the sign-in command, so an already active sign-in
            // entry has to be written again for the flag to take effect.
            if (_autostartWithWindows && !AutostartRegistration.TryEnable(
                    value, out var error)) {
                // The stored preference keeps the new value even if rewriting the entry fails;
                // only this message reports that.
                StatusMessage = error ?? "Die Einstellung konnte nicht übernommen werden.";
            }

            OnPropertyChanged(nameof(StartMinimized));
        }
    }

    public string StatusMessage {
        get => _statusMessage;
        private set {
            // HasStatusMessage depends on this field, so it is re-announced whenever the message
            // changes.
            if (SetProperty(ref _statusMessage, value)) {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => _statusMessage.Length > 0;
}
