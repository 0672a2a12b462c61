/*
 * Keeps a live PNG preview of a social card: each edit to a text or color property re-renders the
 * card through the generator, and the latest bytes can be saved to disk or uploaded through a
 * chosen publishing provider. The constructor lists only the configured providers, selects the
 * first one and renders once, so a preview exists before any command runs. Both commands read
 * PreviewBytes, which is null after a failed render, so they report a status message instead of
 * acting.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Logging;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.UI.ViewModels;

public partial class SocialCardEditorViewModel : ObservableObject
{
    private readonly SocialCardGeneratorService _generator;
    private readonly IFileDialogService? _fileDialogService;
    private readonly IEnumerable<IPublishingProvider>? _providers;

    public ObservableCollection<IPublishingProvider> Providers { get; } = new();

    [ObservableProperty] private string _title = "Your great post title";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _author = string.Empty;
    [ObservableProperty] private string _brandText = "TorreTix";
    [ObservableProperty] private string _backgroundHex = "#0F172A";
    [ObservableProperty] private string _textHex = "#F8FAFC";
    [ObservableProperty] private string _accentHex = "#6366F1";
    [ObservableProperty] private byte[]? _previewBytes;
    [ObservableProperty] private string _statusText = string.Empty;

    [ObservableProperty]
    private IPublishingProvider? _selectedProvider;

    [ObservableProperty]
    private string? _uploadedImageUrl;

    public SocialCardEditorViewModel(
        SocialCardGeneratorService generator,
        IFileDialogService? fileDialogService = null,
        IEnumerable<IPublishingProvider>? providers = null)
    {
        _generator = generator;
        _fileDialogService = fileDialogService;
        _providers = providers;

        if (providers != null)
        {
            // Providers that are not configured are left out, so SelectedProvider stays null when
            // none is configured and the upload command refuses to run.
            foreach (var provider in providers.Where(p => p.IsConfigured))
                Providers.Add(provider);
            SelectedProvider = Providers.FirstOrDefault();
        }

        // Runs after the fields are assigned because Refresh needs _generator; the property
        // defaults above produce the first preview.
        Refresh();
    }

    /// <summary>
    /// Only these seven properties re-render. Changing PreviewBytes, StatusText or SelectedProvider
    /// triggers no render.
    /// </summary>
    partial void OnTitleChanged(string value) => Refresh();
    partial void OnSubtitleChanged(string value) => Refresh();
    partial void OnAuthorChanged(string value) => Refresh();
    partial void OnBrandTextChanged(string value) => Refresh();
    partial void OnBackgroundHexChanged(string value) => Refresh();
    partial void OnTextHexChanged(string value) => Refresh();
    partial void OnAccentHexChanged(string value) => Refresh();

    [RelayCommand]
    private void SavePng()
    {
        // A null value here also covers a render that failed in Refresh.
        if (PreviewBytes == null || PreviewBytes.Length == 0)
        {
            StatusText = "Nothing to save yet";
            return;
        }

        // With no dialog service the path is null, so the method returns silently, the same as a
        // cancelled dialog.
        var path = _fileDialogService?.ShowSaveFileDialog("PNG Image|*.png", "social-card.png");
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            File.WriteAllBytes(path, PreviewBytes);
            StatusText = $"Saved to {Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "SocialCardEditorViewModel.SavePng");
            StatusText = $"Save failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task UseAsFeaturedImageAsync()
    {
        if (PreviewBytes == null || PreviewBytes.Length == 0)
        {
            StatusText = "Render the card first";
            return;
        }

        if (SelectedProvider == null)
        {
            StatusText = "Select a publishing provider";
            return;
        }

        // This message shows while the upload is awaited and is replaced by the result.
        StatusText = $"Uploading to {SelectedProvider.DisplayName}...";

        try
        {
            var result = await SelectedProvider.UploadFeaturedImageAsync(PreviewBytes, "social-card.png");

            if (result.Success)
            {
                // Set only on success, so a failed upload leaves the URL from the last successful
                // one.
                UploadedImageUrl = result.PublishedUrl;
                StatusText = $"Uploaded: {result.PublishedUrl}";
            }
            else
            {
                StatusText = $"Upload failed: {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "SocialCardEditorViewModel.UseAsFeaturedImage");
            StatusText = $"Upload failed: {ex.Message}";
        }
    }

    private void Refresh()
    {
        try
        {
            // Whitespace-only optional fields are passed as null; for example, a Subtitle of "  "
            // becomes null. Title, BackgroundHex and TextHex are passed unchanged.
            PreviewBytes = _generator.Render(new SocialCardOptions
            {
                Title = Title,
                Subtitle = string.IsNullOrWhiteSpace(Subtitle) ? null : Subtitle,
                Author = string.IsNullOrWhiteSpace(Author) ? null : Author,
                BrandText = string.IsNullOrWhiteSpace(BrandText) ? null : BrandText,
                BackgroundHex = BackgroundHex,
                TextHex = TextHex,
                AccentHex = string.IsNullOrWhiteSpace(AccentHex) ? null : AccentHex
            });
            // A successful render clears the status, so any edit removes the last save or upload
            // message.
            StatusText = string.Empty;
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "SocialCardEditorViewModel.Refresh");
            // Clearing the preview keeps the commands from saving or uploading a card that no
            // longer matches the inputs.
            PreviewBytes = null;
            StatusText = $"Render failed: {ex.Message}";
        }
    }
}
