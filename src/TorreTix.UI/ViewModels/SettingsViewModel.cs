/*
 * Backs the settings page. The constructor reads the stored values into the observable fields,
 * then RefreshLicense and RefreshGoogleDrive fill the status text from the licence service and the
 * Drive provider. The three checker toggles and the theme take effect the moment they change,
 * through the generated change hooks. Editor, AI provider and Drive client values are written only
 * when their save command runs. API keys and the Drive client secret go through SetSecret rather
 * than Set, and their input boxes are emptied afterwards, so a saved secret is never shown again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;
using TorreTix.Core.Services;
using TorreTix.UI.Services;
using TorreTix.Web.Services.CloudProviders;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Settings page: spell/grammar checking, editor preferences, theme, licence, AI provider keys and Google Drive sync.
/// Values are kept through <see cref="ISettingsService"/> under the keys the other view models read.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly ILicenseService _license;
    private readonly IThemeService _theme;
    /// <summary>
    /// The concrete provider services are held so that saved keys, model names and the base URL are
    /// pushed into the running instances, not just stored.
    /// </summary>
    private readonly AnthropicLlmService _anthropic;
    private readonly OpenAiLlmService _openAi;
    private readonly GoogleDriveProvider _drive;

    /// <summary>
    /// The constructor assigns these backing fields directly, so loading does not fire the
    /// OnXChanged hooks below: nothing is written back to settings and no theme is applied at
    /// startup.
    /// </summary>
    [ObservableProperty] private bool _isSpellCheckEnabled;
    [ObservableProperty] private bool _isGrammarCheckEnabled;
    [ObservableProperty] private bool _isLanguageToolEnabled;
    [ObservableProperty] private string _annotationAuthor;

    /// <summary>
    /// These hold unsaved edits until SaveEditorSettings runs.
    /// </summary>
    [ObservableProperty] private string _editorFontFamily;
    [ObservableProperty] private double _editorFontSize;
    [ObservableProperty] private bool _editorShowLineNumbers;
    [ObservableProperty] private bool _editorWordWrap;

    [ObservableProperty] private AppTheme _selectedTheme;

    /// <summary>
    /// Apart from LicenseKeyInput, these are outputs of RefreshLicense. IsLicenseBusy is shared by
    /// activate and deactivate so the two cannot overlap.
    /// </summary>
    [ObservableProperty] private string _licenseKeyInput = string.Empty;
    [ObservableProperty] private string _licenseStatus = string.Empty;
    [ObservableProperty] private string _licenseTier = string.Empty;
    [ObservableProperty] private string _licenseExpires = string.Empty;
    [ObservableProperty] private bool _isProLicensed;
    [ObservableProperty] private bool _isLicenseBusy;

    /// <summary>
    /// The key boxes start empty and are never filled from the stored secrets. A blank box on save
    /// leaves the stored key untouched.
    /// </summary>
    [ObservableProperty] private string _anthropicApiKey = string.Empty;
    [ObservableProperty] private string _anthropicModel;
    [ObservableProperty] private string _openAiApiKey = string.Empty;
    [ObservableProperty] private string _openAiModel;
    [ObservableProperty] private string _openAiBaseUrl;

    [ObservableProperty] private string _googleDriveClientId;
    [ObservableProperty] private string _googleDriveClientSecret = string.Empty;
    [ObservableProperty] private string _googleDriveAccount = string.Empty;

    [ObservableProperty] private string _statusText = string.Empty;

    public IReadOnlyList<AppTheme> AvailableThemes { get; } = Enum.GetValues<AppTheme>();

    /// <summary>
    /// Raised after the editor preferences are written. It carries no arguments, so a listener has
    /// to read the new values itself.
    /// </summary>
    public event EventHandler? EditorSettingsSaved;

    public SettingsViewModel(ISettingsService settings, ILicenseService license, IThemeService theme,
        AnthropicLlmService anthropic, OpenAiLlmService openAi, GoogleDriveProvider drive)
    {
        _settings = settings;
        _license = license;
        _theme = theme;
        _anthropic = anthropic;
        _openAi = openAi;
        _drive = drive;

        // Missing keys fall back to these defaults: spell and grammar checks on, the LanguageTool
        // toggle off.
        _isSpellCheckEnabled = settings.Get("SpellCheckEnabled", true);
        _isGrammarCheckEnabled = settings.Get("GrammarCheckEnabled", true);
        _isLanguageToolEnabled = settings.Get("LanguageToolEnabled", false);
        // The annotation author defaults to the OS user name, with a fixed fallback name if that
        // is null.
        _annotationAuthor = settings.Get("AnnotationAuthor", Environment.UserName ?? "TorreTix");
        var editor = EditorPreferences.Load(settings);
        _editorFontFamily = editor.FontFamily;
        _editorFontSize = editor.FontSize;
        _editorShowLineNumbers = editor.ShowLineNumbers;
        _editorWordWrap = editor.WordWrap;
        // Taken from the theme service's current state, not from settings.
        _selectedTheme = theme.CurrentTheme;
        _anthropicModel = settings.Get("AnthropicModel", "claude-sonnet-4-5");
        _openAiModel = settings.Get("OpenAiModel", "gpt-4o-mini");
        // With no stored base URL, the OpenAI service's current value becomes the default, so a
        // first save writes that same value back.
        _openAiBaseUrl = settings.Get("OpenAiBaseUrl", openAi.BaseUrl);
        _googleDriveClientId = settings.Get("GoogleDriveClientId", string.Empty);

        RefreshLicense();
        RefreshGoogleDrive();
    }

    /// <summary>
    /// Each toggle writes straight to the key it was loaded from, so the value survives restarts
    /// without any save command.
    /// </summary>
    partial void OnIsSpellCheckEnabledChanged(bool value) => _settings.Set("SpellCheckEnabled", value);
    partial void OnIsGrammarCheckEnabledChanged(bool value) => _settings.Set("GrammarCheckEnabled", value);
    partial void OnIsLanguageToolEnabledChanged(bool value) => _settings.Set("LanguageToolEnabled", value);
    /// <summary>
    /// The theme is applied through the theme service, which is also the constructor's source for
    /// SelectedTheme. This class writes no theme key to settings.
    /// </summary>
    partial void OnSelectedThemeChanged(AppTheme value) => _theme.ApplyTheme(value);

    [RelayCommand]
    private void SaveEditorSettings()
    {
        // A blank or whitespace family is stored as the default family; otherwise it is trimmed,
        // e.g. "  Mono  " becomes "Mono".
        _settings.Set("EditorFontFamily", string.IsNullOrWhiteSpace(EditorFontFamily) ? EditorPreferences.Defaults.FontFamily : EditorFontFamily.Trim());
        // The size is limited to 6–72 before storing, e.g. 4 is stored as 6 and 90 as 72. The
        // bound property keeps the unclamped value until the page is reloaded.
        _settings.Set("EditorFontSize", Math.Clamp(EditorFontSize, 6, 72));
        _settings.Set("EditorShowLineNumbers", EditorShowLineNumbers);
        _settings.Set("EditorWordWrap", EditorWordWrap);
        _settings.Set("AnnotationAuthor", AnnotationAuthor.Trim());
        // Raised only after all five values are written, so a listener that reads settings sees
        // the complete new set.
        EditorSettingsSaved?.Invoke(this, EventArgs.Empty);
        StatusText = "Editor settings saved";
    }

    [RelayCommand]
    private async Task SaveApiKeys()
    {
        // A blank key box means keep the current key: neither the stored secret nor the live
        // service is touched.
        if (!string.IsNullOrWhiteSpace(AnthropicApiKey))
        {
            _settings.SetSecret("AnthropicApiKey", AnthropicApiKey.Trim());
            _anthropic.SetApiKey(AnthropicApiKey);
        }
        if (!string.IsNullOrWhiteSpace(OpenAiApiKey))
        {
            _settings.SetSecret("OpenAiApiKey", OpenAiApiKey.Trim());
            _openAi.SetApiKey(OpenAiApiKey);
        }
        // Model names and the base URL are stored even when blank. A blank model only skips its
        // LoadModelAsync call below.
        _settings.Set("AnthropicModel", AnthropicModel.Trim());
        _settings.Set("OpenAiModel", OpenAiModel.Trim());
        _settings.Set("OpenAiBaseUrl", OpenAiBaseUrl.Trim());
        _openAi.BaseUrl = OpenAiBaseUrl.Trim();
        // If a model load throws, the method stops here, so the key boxes keep their text and
        // StatusText is not updated.
        if (!string.IsNullOrWhiteSpace(AnthropicModel)) await _anthropic.LoadModelAsync(AnthropicModel.Trim());
        if (!string.IsNullOrWhiteSpace(OpenAiModel)) await _openAi.LoadModelAsync(OpenAiModel.Trim());
        AnthropicApiKey = string.Empty;
        OpenAiApiKey = string.Empty;
        StatusText = "AI provider settings saved";
    }

    /// <summary>Keeps the Google Drive OAuth client; the provider is made with it at the next start.</summary>
    [RelayCommand]
    private void SaveGoogleDriveClient()
    {
        // The client id is stored even when blank. The secret is stored only when something was
        // typed, so leaving the secret box empty keeps the stored one.
        _settings.Set("GoogleDriveClientId", GoogleDriveClientId.Trim());
        if (!string.IsNullOrWhiteSpace(GoogleDriveClientSecret))
            _settings.SetSecret("GoogleDriveClientSecret", GoogleDriveClientSecret.Trim());
        GoogleDriveClientSecret = string.Empty;
        StatusText = "Google Drive client saved; it is used from the next start of TorreTix";
    }

    [RelayCommand]
    private async Task SignInGoogleDrive()
    {
        // A successful sign-in clears StatusText and a false result shows the message. Either way
        // the account line is refreshed afterwards, unless SignInAsync throws.
        StatusText = await _drive.SignInAsync(CancellationToken.None)
            ? string.Empty
            : "Google Drive sign-in did not complete (a newly saved client id and secret are used from the next start)";
        RefreshGoogleDrive();
    }

    [RelayCommand]
    private async Task SignOutGoogleDrive()
    {
        await _drive.SignOutAsync();
        RefreshGoogleDrive();
    }

    /// <summary>
    /// Falls back to a generic label when the provider is signed in but reports no email address.
    /// </summary>
    private void RefreshGoogleDrive() => GoogleDriveAccount = _drive.IsSignedIn
        ? $"Signed in as {_drive.AccountEmail ?? "a Google account"}"
        : "Not signed in";

    [RelayCommand]
    private async Task ActivateLicense()
    {
        // Returns early on an empty key or while a licence call is running, so a double click
        // cannot start two activations.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput) || IsLicenseBusy) return;
        IsLicenseBusy = true;
        try
        {
            // The key box is emptied only on success, so a rejected key stays for correction. The
            // text shown comes from RefreshLicense in finally, not from result.
            var result = await _license.ActivateAsync(LicenseKeyInput.Trim());
            if (result.Success) LicenseKeyInput = string.Empty;
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown. Finally still clears the busy flag and
            // refreshes the displayed state.
            FileLogger.LogError(ex, "SettingsViewModel.ActivateLicense");
        }
        finally
        {
            IsLicenseBusy = false;
            RefreshLicense();
        }
    }

    [RelayCommand]
    private async Task DeactivateLicense()
    {
        if (IsLicenseBusy) return;
        IsLicenseBusy = true;
        try
        {
            await _license.DeactivateAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "SettingsViewModel.DeactivateLicense");
        }
        finally
        {
            IsLicenseBusy = false;
            RefreshLicense();
        }
    }

    [RelayCommand]
    private void RefreshLicense()
    {
        IsProLicensed = _license.IsProLicensed;
        LicenseTier = _license.LicenseTier;
        // Expiry is shown as a local short date, or as a dash when the service reports no expiry.
        LicenseExpires = _license.ExpiresAt is { } expires ? expires.ToLocalTime().ToString("d") : "—";
        // A status message from the service wins. Without one, the text follows IsProLicensed,
        // which was set two lines above.
        LicenseStatus = _license.StatusMessage ?? (IsProLicensed ? "Pro license active" : "No active licence");
    }
}
