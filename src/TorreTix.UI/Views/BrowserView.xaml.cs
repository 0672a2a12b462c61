/*
 * Hosts one WebView2 per browser tab and keeps the controls in step with BrowserViewModel. The
 * view model raises request events, and the handlers here act on the selected tab's control.
 * Controls are created lazily when a tab is first shown or navigated, and they are stacked in
 * WebHost with only the selected one visible. A control is disposed when its tab leaves Tabs or
 * when the view unloads. Navigation events feed the view model's shared state only for the
 * selected tab; for any other tab they update that tab's own fields.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TorreTix.Core.Logging;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views;

/// <summary>
/// Browser section: one WebView2 per BrowserTabViewModel, driven by the view model's requests.
/// </summary>
public partial class BrowserView : UserControl
{
    /// <summary>
    /// Run on request. It removes every element whose tag, class or id matches the patterns, then
    /// restores page scrolling. The substring selectors are broad: [class*="ad-"] also matches a
    /// class such as "head-row".
    /// </summary>
    private const string CleanPageScript = """
        (() => {
          const selectors = ['iframe', 'aside', 'nav', 'footer', '[class*="advert"]', '[id*="advert"]', '[class*="ad-"]',
            '[id*="ad-"]', '[class*="cookie"]', '[class*="popup"]', '[class*="newsletter"]', '[class*="banner"]', '[class*="social"]'];
          selectors.forEach(s => document.querySelectorAll(s).forEach(e => e.remove()));
          document.documentElement.style.overflow = 'auto';
          document.body.style.overflow = 'auto';
        })();
        """;

    /// <summary>
    /// All controls share this one profile folder under roaming application data, so cookies and
    /// cache are shared across tabs and kept across sessions.
    /// </summary>
    private static readonly string UserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix", "browser_data");

    /// <summary>
    /// Owns the controls. An entry is removed and its control disposed when its tab is removed or
    /// when the view unloads.
    /// </summary>
    private readonly Dictionary<BrowserTabViewModel, WebView2> _views = new();
    private BrowserViewModel? _vm;

    public BrowserView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when no tab is selected or the selected tab has no control yet, so the back, forward,
    /// reload and stop handlers then do nothing.
    /// </summary>
    private WebView2? Current => _vm?.SelectedTab is { } tab && _views.TryGetValue(tab, out var view) ? view : null;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the view is re-shown. The _vm check stops handlers from being
        // added twice, and OnUnloaded resets _vm so a later load subscribes again.
        if (_vm != null || DataContext is not BrowserViewModel vm) return;
        _vm = vm;
        vm.NavigateRequested += OnNavigateRequested;
        vm.GoBackRequested += OnGoBackRequested;
        vm.GoForwardRequested += OnGoForwardRequested;
        vm.RefreshRequested += OnRefreshRequested;
        vm.StopRequested += OnStopRequested;
        vm.NewTabRequested += OnNewTabRequested;
        vm.CleanPageRequested += OnCleanPageRequested;
        vm.ReaderModeRequested += OnReaderModeRequested;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        vm.Tabs.CollectionChanged += OnTabsChanged;

        // A URL opened before this view existed (e.g. from News) is already the selected tab's Url,
        // so creating the tab's WebView2 navigates to it.
        ShowTab(vm.SelectedTab);
        vm.PendingNavigationUrl = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        _vm.NavigateRequested -= OnNavigateRequested;
        _vm.GoBackRequested -= OnGoBackRequested;
        _vm.GoForwardRequested -= OnGoForwardRequested;
        _vm.RefreshRequested -= OnRefreshRequested;
        _vm.StopRequested -= OnStopRequested;
        _vm.NewTabRequested -= OnNewTabRequested;
        _vm.CleanPageRequested -= OnCleanPageRequested;
        _vm.ReaderModeRequested -= OnReaderModeRequested;
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm.Tabs.CollectionChanged -= OnTabsChanged;
        // Disposing every control means that re-showing the section rebuilds them from each tab's
        // stored Url, starting with empty back/forward history.
        foreach (var view in _views.Values) view.Dispose();
        _views.Clear();
        WebHost.Children.Clear();
        _vm = null;
    }

    private WebView2 GetOrCreateView(BrowserTabViewModel tab)
    {
        if (_views.TryGetValue(tab, out var existing)) return existing;

        // CreationProperties must be set before the control's core is created, which is why it is
        // set in the initializer rather than later.
        var view = new WebView2 { CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = UserDataFolder } };
        view.NavigationStarting += (_, args) =>
        {
            // When the option is on, every navigation of this control carries the fixed Referer
            // header, not only the first one.
            if (_vm?.EnableRefererSpoof == true)
                args.RequestHeaders.SetHeader("Referer", "https://www.google.com/");
            tab.IsLoading = true;
            // The tab's own flag is always set. The view model's shared flag is set only when this
            // tab is selected, so background loads leave it alone.
            if (_vm?.SelectedTab == tab) _vm.IsLoading = true;
        };
        view.NavigationCompleted += (_, _) =>
        {
            // Prefers the control's actual Source over the tab's stored Url, since the two differ
            // after a redirect or a clicked link. An empty document title falls back to the URL.
            var url = view.Source?.ToString() ?? tab.Url;
            var title = view.CoreWebView2?.DocumentTitle;
            if (string.IsNullOrWhiteSpace(title)) title = url;
            // For the selected tab the view model's completion handlers run. A background tab only
            // gets its own fields updated; its back/forward state is read later, in ShowTab.
            if (_vm?.SelectedTab == tab)
            {
                _vm.OnNavigationCompleted(url, title);
                _vm.OnNavigationStateChanged(view.CanGoBack, view.CanGoForward);
            }
            else
            {
                tab.Url = url;
                tab.Title = title;
                tab.IsLoading = false;
            }
        };
        _views[tab] = view;
        // The control is added to WebHost before Source is set, so it is already in the visual
        // tree when it starts navigating.
        WebHost.Children.Add(view);

        // Only absolute http or https URLs are loaded. For example, "about:blank" or a bare host
        // name with no scheme leaves the new control empty.
        if (Uri.TryCreate(tab.Url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            view.Source = uri;
        return view;
    }

    private void ShowTab(BrowserTabViewModel? tab)
    {
        if (_vm == null || tab == null) return;
        var current = GetOrCreateView(tab);
        foreach (var view in _views.Values)
            view.Visibility = view == current ? Visibility.Visible : Visibility.Collapsed;
        _vm.AddressBarText = tab.Url == "about:blank" ? string.Empty : tab.Url;
        // The history buttons follow the control being shown; a control that was just created
        // reports false for both.
        _vm.OnNavigationStateChanged(current.CanGoBack, current.CanGoForward);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BrowserViewModel.SelectedTab))
            ShowTab(_vm?.SelectedTab);
    }

    private void OnTabsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only removals need work, because added tabs get controls when they are first shown or
        // navigated. A Reset event has no OldItems, so it passes this check without removing
        // anything.
        if (e.OldItems == null) return;
        foreach (BrowserTabViewModel tab in e.OldItems)
        {
            // Removed tabs that never got a control are skipped.
            if (!_views.Remove(tab, out var view)) continue;
            WebHost.Children.Remove(view);
            view.Dispose();
        }
    }

    private void OnNavigateRequested(object? sender, string url)
    {
        if (_vm?.SelectedTab is not { } tab) return;
        var view = GetOrCreateView(tab);
        try
        {
            // Once the core exists, Navigate is called directly. Before that, setting Source
            // starts initialization and navigates when it is done. A malformed URL throws on
            // either path and is reported in the status text.
            if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(url);
            else view.Source = new Uri(url);
        }
        catch (Exception ex)
        {
            _vm.StatusText = $"Navigation failed: {ex.Message}";
            FileLogger.LogError(ex, "BrowserView.Navigate");
        }
    }

    private void OnGoBackRequested(object? sender, EventArgs e) => Current?.GoBack();

    private void OnGoForwardRequested(object? sender, EventArgs e) => Current?.GoForward();

    private void OnRefreshRequested(object? sender, EventArgs e) => Current?.Reload();

    private void OnStopRequested(object? sender, EventArgs e)
    {
        Current?.Stop();
        // The shared loading flag is cleared even when there is no control to stop.
        if (_vm != null) _vm.IsLoading = false;
    }

    /// <summary>
    /// Shows whichever tab is selected when the event fires, creating its control if needed.
    /// </summary>
    private void OnNewTabRequested(object? sender, EventArgs e) => ShowTab(_vm?.SelectedTab);

    private async void OnCleanPageRequested(object? sender, EventArgs e)
    {
        if (Current is not { CoreWebView2: not null } view) return;
        try
        {
            // The handler is async void, so exceptions from the script call are caught here;
            // otherwise they would escape to the dispatcher.
            await view.ExecuteScriptAsync(CleanPageScript);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "BrowserView.CleanPage");
        }
    }

    private async void OnReaderModeRequested(object? sender, EventArgs e)
    {
        if (_vm == null || Current is not { CoreWebView2: not null } view) return;
        try
        {
            // ExecuteScriptAsync returns its result as JSON, so the HTML comes back as a quoted,
            // escaped string and must be deserialized to get the raw markup.
            var json = await view.ExecuteScriptAsync("document.documentElement.outerHTML");
            var html = JsonSerializer.Deserialize<string>(json) ?? string.Empty;
            // An empty URL is passed when the control has no Source.
            _vm?.ProcessReaderMode(html, view.Source?.ToString() ?? string.Empty);
        }
        catch (Exception ex)
        {
            FileLogger.LogError(ex, "BrowserView.ReaderMode");
        }
    }
}
