/*
 * Shows a campaign email as an inbox preview. The HTML is built once in the constructor from
 * sender, subject and body. When the control loads and its WebView2 core has been created, the
 * HTML is loaded into it. Setup failures are logged, not shown.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTix.Core.Logging;
using TorreTix.Core.Services;

namespace TorreTix.UI.Views.Popups;

/// <summary>Shows a campaign email as it would look in a mail client's inbox.</summary>
public partial class InboxPreviewPopup : UserControl
{
    private readonly string _html;

    public InboxPreviewPopup(string fromName, string fromEmail, string subject, string body)
    {
        InitializeComponent();
        _html = InboxPreviewRenderer.BuildPreviewHtml(fromName, fromEmail, subject, body);
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await PreviewWebView.EnsureCoreWebView2Async();
            PreviewWebView.CoreWebView2.NavigateToString(_html);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, $"{nameof(InboxPreviewPopup)}.{nameof(OnLoaded)}");
        }
    }
}
