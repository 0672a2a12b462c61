/*
 * Hosts a WebView2 browser that shows PDF files and forwards the toolbar, rotation, form-field and
 * recent-file controls to a PdfViewModel taken from DataContext. On load it subscribes to the view
 * model's navigation, print and property-change events, then initializes WebView2 once with its
 * own user data folder; unload removes those subscriptions. A path already stored in
 * PendingFilePath is opened as soon as initialization finishes. The view model's percentage zoom
 * is turned into the browser's zoom factor.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTix.Core.Logging;
using TorreTix.Core.Models;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views.Popups;

namespace TorreTix.UI.Views;

public partial class PdfView : UserControl
{
    /// <summary>
    /// Set only after EnsureCoreWebView2Async succeeds, so navigation, printing and zoom never
    /// touch CoreWebView2 before it exists. A repeated Loaded skips re-initialization once this is
    /// true.
    /// </summary>
    private bool _webViewInitialized;
    private PdfViewModel? _vm;

    public PdfView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Views are rebuilt on each visit while the view model lives on: drop this view's handlers.
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // If DataContext was not a PdfViewModel at load, no handlers were attached, so there is
        // nothing to remove.
        if (_vm == null) return;
        _vm.NavigateToPdfRequested -= OnNavigateToPdfRequested;
        _vm.PrintRequested -= OnPrintRequested;
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnNavigateToPdfRequested(object? sender, string filePath) => NavigateToPdf(filePath);
    private void OnPrintRequested(object? sender, EventArgs e) => PrintPdf();

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // ZoomLevel is a percentage: 150 becomes a factor of 1.5. Changes made before
        // initialization are ignored here, and OnLoaded applies the current level once the browser
        // is ready.
        if (e.PropertyName == nameof(PdfViewModel.ZoomLevel) && _webViewInitialized && _vm != null)
            PdfWebView.ZoomFactor = _vm.ZoomLevel / 100.0;
    }

    /// <summary>
    /// Nothing awaits an async void handler, so the outer catch keeps any exception from reaching
    /// the dispatcher and only logs it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _vm = DataContext as PdfViewModel;
            if (_vm == null) return;

            // Handlers are attached before the initialized check, so a Loaded that fires again
            // after Unloaded re-attaches what OnUnloaded removed.
            _vm.NavigateToPdfRequested += OnNavigateToPdfRequested;
            _vm.PrintRequested += OnPrintRequested;
            _vm.PropertyChanged += OnViewModelPropertyChanged;

            if (_webViewInitialized)
                return;

            try
            {
                var userDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TorreTix", "pdf_viewer_data");

                // An explicit environment makes WebView2 use the folder under the roaming
                // application data directory instead of its default. If creation fails, for
                // example when the runtime is missing, control goes to the inner catch.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataPath, null);
                await PdfWebView.EnsureCoreWebView2Async(environment);

                PdfWebView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
                // The flag is set before zooming and navigating, because NavigateToPdf returns
                // early while it is false.
                _webViewInitialized = true;
                PdfWebView.ZoomFactor = _vm.ZoomLevel / 100.0;

                if (!string.IsNullOrEmpty(_vm.PendingFilePath))
                {
                    // The path is copied and cleared before navigating, so a later load does not
                    // open it a second time.
                    var path = _vm.PendingFilePath;
                    _vm.PendingFilePath = null;
                    NavigateToPdf(path);
                }
            }
            catch (Exception ex)
            {
                // The failure is shown in StatusText. The flag stays false, so later navigation
                // and print requests return without effect.
                if (_vm != null)
                    _vm.StatusText = $"WebView2 unavailable: {ex.Message}";
                FileLogger.LogError(ex, "PdfView.OnLoaded.WebView2Init");
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "PdfView.OnLoaded");
        }
    }

    private void NavigateToPdf(string filePath)
    {
        if (!_webViewInitialized || _vm == null)
            return;

        try
        {
            var uri = new Uri(filePath).AbsoluteUri;
            PdfWebView.Source = new Uri(uri);
            // The placeholder is swapped for the browser only after Source was assigned without an
            // exception.
            Placeholder.Visibility = Visibility.Collapsed;
            PdfWebView.Visibility = Visibility.Visible;
        }
        catch
        {
            _vm.StatusText = "Failed to load PDF";
        }
    }

    private async void PrintPdf()
    {
        if (!_webViewInitialized || PdfWebView.CoreWebView2 == null)
            return;

        try
        {
            // Printing runs window.print() in the loaded page, so the print dialog is the one
            // WebView2 shows. A failure is logged and reported, since nothing awaits this method.
            await PdfWebView.CoreWebView2.ExecuteScriptAsync("window.print()");
        }
        catch (Exception ex)
        {
            if (_vm != null)
                _vm.StatusText = "Print failed";
            FileLogger.LogError(ex, "PdfView.PrintPdf");
        }
    }

    /// <summary>
    /// Each of these handlers runs the matching view model command with a null parameter. When no
    /// view model is attached, the click does nothing.
    /// </summary>
    private void OpenFile_Click(object sender, RoutedEventArgs e) => _vm?.OpenFileCommand.Execute(null);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => _vm?.ZoomInCommand.Execute(null);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => _vm?.ZoomOutCommand.Execute(null);
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => _vm?.ZoomResetCommand.Execute(null);
    private void Print_Click(object sender, RoutedEventArgs e) => _vm?.PrintCommand.Execute(null);
    private void ExtractText_Click(object sender, RoutedEventArgs e) => _vm?.ExtractTextToEditorCommand.Execute(null);
    private void MergePdfs_Click(object sender, RoutedEventArgs e) => _vm?.MergePdfsCommand.Execute(null);
    private void SplitPdf_Click(object sender, RoutedEventArgs e) => _vm?.SplitPdfCommand.Execute(null);
    private void ExtractPages_Click(object sender, RoutedEventArgs e) => _vm?.ExtractPagesCommand.Execute(null);
    private void RotatePages_Click(object sender, RoutedEventArgs e) => _vm?.RotatePagesCommand.Execute(null);
    private void AddWatermark_Click(object sender, RoutedEventArgs e) => _vm?.AddWatermarkCommand.Execute(null);
    private void DeletePages_Click(object sender, RoutedEventArgs e) => _vm?.DeletePagesCommand.Execute(null);
    private void ReorderPages_Click(object sender, RoutedEventArgs e) => _vm?.ReorderPagesCommand.Execute(null);

    private void RotationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null) return;
        // Each item's Content text is parsed as whole degrees, so "90" sets 90. An item that does
        // not parse leaves RotationDegrees unchanged.
        if (RotationCombo.SelectedItem is ComboBoxItem item
            && int.TryParse(item.Content?.ToString(), out var degrees))
        {
            _vm.RotationDegrees = degrees;
        }
    }

    private void AddStickyNote_Click(object sender, RoutedEventArgs e) => _vm?.AddStickyNoteCommand.Execute(null);
    private void AddHighlight_Click(object sender, RoutedEventArgs e) => _vm?.AddHighlightCommand.Execute(null);
    private void AddStamp_Click(object sender, RoutedEventArgs e) => _vm?.AddStampCommand.Execute(null);
    private void ViewAnnotations_Click(object sender, RoutedEventArgs e) => _vm?.ViewAnnotationsCommand.Execute(null);
    private void FindAndReplaceText_Click(object sender, RoutedEventArgs e) => _vm?.FindAndReplaceTextCommand.Execute(null);
    private void AddTextBlock_Click(object sender, RoutedEventArgs e) => _vm?.AddTextBlockCommand.Execute(null);
    private void RedactText_Click(object sender, RoutedEventArgs e) => _vm?.RedactTextCommand.Execute(null);
    private void AddHeaderFooter_Click(object sender, RoutedEventArgs e) => _vm?.AddHeaderFooterCommand.Execute(null);
    private void InsertPageWithContent_Click(object sender, RoutedEventArgs e) => _vm?.InsertPageWithContentCommand.Execute(null);
    private void OcrCurrentPdf_Click(object sender, RoutedEventArgs e) => _vm?.OcrCurrentPdfCommand.Execute(null);
    private void InstallTessdata_Click(object sender, RoutedEventArgs e) => _vm?.InstallTessdataCommand.Execute(null);

    private void OpenFormFieldsEditor_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The popup gets the same view model, so its edits go straight to it. The window is
        // borderless and transparent so the popup's own visuals form the frame, and ShowDialog
        // blocks until it closes.
        var popup = new PdfFormFieldsPopup(_vm);
        var window = new Window
        {
            Title = "Edit PDF Form Fields",
            Content = popup,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = System.Windows.Media.Brushes.Transparent,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true
        };
        window.ShowDialog();
    }

    private void RecentPopup_Opened(object sender, EventArgs e)
    {
        // The recent list is reloaded each time the popup opens, so it reflects changes made since
        // the last opening.
        _vm?.LoadRecentFilesCommand.Execute(null);
    }

    private void RecentFile_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the bound PdfRecentFile item. It is loaded through
        // LoadPdf directly, and then RecentToggle is unchecked.
        if (sender is FrameworkElement element
            && element.DataContext is PdfRecentFile recentFile)
        {
            _vm?.LoadPdf(recentFile.FilePath);
            RecentToggle.IsChecked = false;
        }
    }

    private void RemoveRecentFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.DataContext is PdfRecentFile recentFile)
        {
            // Unlike the other commands, this one receives the clicked item as its parameter so
            // the view model knows which entry to remove.
            _vm?.RemoveRecentFileCommand.Execute(recentFile);
        }
    }
}
