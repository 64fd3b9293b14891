using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.App.Abstractions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.ViewModels;

/// <summary>
/// ViewModel that handles update checking UI state and notifications.
/// </summary>
public sealed partial class UpdateCheckerViewModel : ViewModelBase
{
    /// <summary>
    /// Configuration key for the startup check setting.
    /// </summary>
    public const string CheckOnStartupKey = "check_updates_on_startup";

    /// <summary>
    /// Configuration key for the last check timestamp.
    /// </summary>
    public const string LastCheckUtcKey = "last_update_check_utc";

    /// <summary>
    /// Configuration key for the ignored version.
    /// </summary>
    public const string IgnoredVersionKey = "ignored_update_version";

    /// <summary>
    /// The interval between startup update checks.
    /// </summary>
    public static readonly TimeSpan StartupCheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Whether to check for updates on startup.
    /// </summary>
    [ObservableProperty]
    private bool _checkOnStartup = true;

    /// <summary>
    /// The last time an update check was performed.
    /// </summary>
    [ObservableProperty]
    private string? _lastCheckUtc;

    /// <summary>
    /// The version that the user has chosen to ignore.
    /// </summary>
    [ObservableProperty]
    private string? _ignoredVersion;

    /// <summary>
    /// Whether the update notification should be visible.
    /// </summary>
    [ObservableProperty]
    private bool _isNotificationVisible;

    /// <summary>
    /// The latest available release.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotificationMessage))]
    [NotifyPropertyChangedFor(nameof(LatestVersion))]
    private UpdateInfo? _latestRelease;

    /// <summary>
    /// The current app version.
    /// </summary>
    private readonly string _currentVersion;

    /// <summary>
    /// The update check service.
    /// </summary>
    private readonly IUpdateCheckService _updateService;

    /// <summary>
    /// The dialog service.
    /// </summary>
    private readonly IDialogService _dialogService;

    /// <summary>
    /// The localization service.
    /// </summary>
    private readonly ILocalizationService _localization;

    /// <summary>
    /// The action to save configuration.
    /// </summary>
    private readonly Func<Task> _saveConfiguration;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateCheckerViewModel"/> class.
    /// </summary>
    /// <param name="updateService">The update check service.</param>
    /// <param name="dialogService">The dialog service.</param>
    /// <param name="localization">The localization service.</param>
    /// <param name="saveConfiguration">The configuration save action.</param>
    /// <param name="currentVersion">The current app version.</param>
    public UpdateCheckerViewModel(
        IUpdateCheckService updateService,
        IDialogService dialogService,
        ILocalizationService localization,
        Func<Task> saveConfiguration,
        string? currentVersion = null)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _saveConfiguration = saveConfiguration ?? throw new ArgumentNullException(nameof(saveConfiguration));
        // A null, empty or whitespace version falls back to ProductVersion.Current, so every later
        // check compares against a non-blank string.
        _currentVersion = string.IsNullOrWhiteSpace(currentVersion) ? ProductVersion.Current : currentVersion;
    }

    /// <summary>
    /// Gets the version string of the latest release.
    /// </summary>
    public string? LatestVersion => LatestRelease?.Version;

    /// <summary>
    /// Gets the formatted notification message.
    /// </summary>
    public string NotificationMessage
    {
        get
        {
            if (LatestRelease == null)
            {
                return string.Empty;
            }

            // The message shows TagName, while LatestVersion and IgnoreVersionAsync use Version.
            return _localization.Tr("update.notification_message", ("version", LatestRelease.TagName));
        }
    }

    /// <summary>
    /// Refreshes the notification message when the language changes.
    /// </summary>
    public void RefreshTranslations() => OnPropertyChanged(nameof(NotificationMessage));

    /// <summary>
    /// Writes the update checker state to the specified dictionary.
    /// </summary>
    /// <param name="data">The target dictionary.</param>
    public void WriteTo(System.Collections.Generic.IDictionary<string, object?> data)
    {
        // Null values are written as well, so a cleared ignored version is stored as null.
        data[CheckOnStartupKey] = CheckOnStartup;
        data[LastCheckUtcKey] = LastCheckUtc;
        data[IgnoredVersionKey] = IgnoredVersion;
    }

    /// <summary>
    /// Reads the update checker state from the specified dictionary.
    /// </summary>
    /// <param name="data">The source dictionary.</param>
    public void ReadFrom(System.Collections.Generic.IReadOnlyDictionary<string, object?> data)
    {
        // When a TryGet call returns false, the property keeps its current value, for example
        // CheckOnStartup stays true.
        if (ConfigDictionaryReader.TryGetBool(data, CheckOnStartupKey, out var checkOnStartup))
        {
            CheckOnStartup = checkOnStartup;
        }

        if (ConfigDictionaryReader.TryGetString(data, LastCheckUtcKey, out var lastCheck))
        {
            LastCheckUtc = lastCheck;
        }

        if (ConfigDictionaryReader.TryGetString(data, IgnoredVersionKey, out var ignored))
        {
            IgnoredVersion = ignored;
        }
    }

    /// <summary>
    /// Checks for updates (manual, shows results regardless of ignore list).
    /// </summary>
    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        var result = await _updateService.CheckForUpdatesAsync(_currentVersion);
        // The timestamp uses the round-trip "O" format that ShouldCheckAtStartup parses back. A
        // manual check also resets it, even when the result carries an error, so the next startup
        // check waits a full interval.
        LastCheckUtc = DateTimeOffset.UtcNow.ToString("O");

        // Manual checks show the notification even for the ignored version.
        if (result.IsUpdateAvailable && result.LatestRelease != null)
        {
            ShowNotification(result.LatestRelease);
        }
        else if (result.Error != null)
        {
            await _dialogService.ShowWarningAsync(
                _localization.Tr("update.check_failed_title"),
                _localization.Tr("update.check_failed_message", ("error", _localization.Format(result.Error))));
        }
        else
        {
            await _dialogService.ShowInfoAsync(
                _localization.Tr("update.up_to_date_title"),
                _localization.Tr("update.up_to_date_message", ("version", result.CurrentVersion)));
        }

        // Persists the new timestamp after the user has been told the result.
        await _saveConfiguration();
    }

    /// <summary>
    /// Opens the latest release page in the default browser.
    /// </summary>
    [RelayCommand]
    public Task OpenReleasePageAsync()
    {
        // Falls back to the releases page when there is no release or its HtmlUrl fails the check.
        // The null-forgiving access holds because a null URL never passes.
        var url = IsTrustedReleaseUrl(LatestRelease?.HtmlUrl)
            ? LatestRelease!.HtmlUrl
            : ReleasesPageUrl;

        return _dialogService.OpenUrlAsync(url);
    }

    /// <summary>
    /// The GitHub Releases page URL (fallback).
    /// </summary>
    private static readonly string ReleasesPageUrl =
        $"https://github.com/{UpdateCheckService.DefaultRepositoryOwner}/{UpdateCheckService.DefaultRepositoryName}/releases";

    /// <summary>
    /// Validates that a release URL is HTTPS on github.com before opening it.
    /// </summary>
    internal static bool IsTrustedReleaseUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Dismisses the notification.
    /// </summary>
    [RelayCommand]
    public void DismissNotification()
    {
        IsNotificationVisible = false;
    }

    /// <summary>
    /// Ignores the current version and dismisses the notification.
    /// </summary>
    [RelayCommand]
    public async Task IgnoreVersionAsync()
    {
        // Stores Version, not TagName. IsIgnored matches either one. With no release shown, this
        // sets null, which clears any ignore.
        IgnoredVersion = LatestVersion;
        IsNotificationVisible = false;
        await _saveConfiguration();
    }

    /// <summary>
    /// Determines whether a startup check should run.
    /// </summary>
    public bool ShouldCheckAtStartup(DateTimeOffset now)
    {
        // The user setting wins over every other rule, then dev builds are skipped.
        if (!CheckOnStartup)
        {
            return false;
        }

        // Dev builds don't check for updates at startup.
        if (SemanticVersion.TryParse(_currentVersion, out var sv) && sv.IsDev)
        {
            return false;
        }

        // A missing or unparseable timestamp counts as never checked, so the check runs.
        if (string.IsNullOrWhiteSpace(LastCheckUtc))
        {
            return true;
        }

        if (!DateTimeOffset.TryParse(LastCheckUtc, out var lastCheck))
        {
            return true;
        }

        // Inclusive bound: a last check exactly 24 hours ago runs again, one 23 hours ago does
        // not.
        return now - lastCheck >= StartupCheckInterval;
    }

    /// <summary>
    /// Triggers a startup check if conditions are met.
    /// </summary>
    public void TriggerStartupCheck()
    {
        if (ShouldCheckAtStartup(DateTimeOffset.UtcNow))
        {
            // The task is discarded, but RunStartupCheckAsync catches every exception, so it never
            // faults.
            _ = RunStartupCheckAsync();
        }
    }

    /// <summary>
    /// Performs the startup update check (runs in background).
    /// </summary>
    internal async Task RunStartupCheckAsync()
    {
        try
        {
            var result = await _updateService.CheckForUpdatesAsync(_currentVersion);
            // Set only after the service call returns. If the call throws, the timestamp and save
            // are skipped and the next startup retries.
            LastCheckUtc = DateTimeOffset.UtcNow.ToString("O");

            if (result.IsUpdateAvailable)
            {
                var release = result.LatestRelease;
                // Unlike the manual check, an ignored release is not shown.
                if (release != null && !IsIgnored(release))
                {
                    ShowNotification(release);
                }
            }

            // Inside the try, so a failed save is also swallowed.
            await _saveConfiguration();
        }
        catch (Exception)
        {
            // Silent fail for startup checks - don't disrupt user experience.
        }
    }

    /// <summary>
    /// Determines whether a release version is ignored.
    /// </summary>
    private bool IsIgnored(UpdateInfo release)
    {
        if (string.IsNullOrWhiteSpace(IgnoredVersion))
        {
            return false;
        }

        // Matching is ordinal and case-insensitive, against either Version or TagName.
        return string.Equals(release.Version, IgnoredVersion, StringComparison.OrdinalIgnoreCase)
               || string.Equals(release.TagName, IgnoredVersion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows the update notification.
    /// </summary>
    private void ShowNotification(UpdateInfo release)
    {
        // Set before showing so NotificationMessage and LatestVersion raise change notifications
        // first.
        LatestRelease = release;
        IsNotificationVisible = true;
    }
}
