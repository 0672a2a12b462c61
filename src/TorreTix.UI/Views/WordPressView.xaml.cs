/*
 * Keeps the category and tag list boxes in step with the view model's id collections, in both
 * directions. When the user changes a selection, ids are added or removed. When either collection
 * is Reset, the matching list is unselected. The view subscribes once per load and loads sites
 * only while none are present. It also opens the social card and cross-publish editors as modal
 * dialogs, filled from the current post.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TorreTix.Core.Enums;
using TorreTix.Core.Models;
using TorreTix.UI.ViewModels;
using TorreTix.UI.Views.Popups;

namespace TorreTix.UI.Views;

public partial class WordPressView : UserControl
{
    private WordPressViewModel? _vm;

    public WordPressView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The _vm guard keeps a repeated Loaded from subscribing twice. OnUnloaded clears it, so
        // the next load subscribes again.
        if (_vm != null || DataContext is not WordPressViewModel vm) return;
        _vm = vm;
        vm.SelectedCategoryIds.CollectionChanged += OnCategoryIdsChanged;
        vm.SelectedTagIds.CollectionChanged += OnTagIdsChanged;
        // Sites are fetched only while the list is empty, so returning to the section keeps the
        // list already loaded.
        if (vm.Sites.Count == 0) await vm.LoadSitesAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        _vm.SelectedCategoryIds.CollectionChanged -= OnCategoryIdsChanged;
        _vm.SelectedTagIds.CollectionChanged -= OnTagIdsChanged;
        _vm = null;
    }

    private void MainTab_Click(object sender, RoutedEventArgs e) => (DataContext as WordPressViewModel)?.NavigateToTab(WordPressTab.Main);

    private void PublishTab_Click(object sender, RoutedEventArgs e) => (DataContext as WordPressViewModel)?.NavigateToTab(WordPressTab.Publish);

    // ClearCompose empties the id lists: clear the list selections with them.
    private void OnCategoryIdsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Reset unselects the list; a single removal made from code leaves the list's
        // selection as it is.
        if (e.Action == NotifyCollectionChangedAction.Reset) CategoriesList.UnselectAll();
    }

    private void OnTagIdsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset) TagsList.UnselectAll();
    }

    private void Categories_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is WordPressViewModel vm)
            SyncIds(vm.SelectedCategoryIds, e, item => ((WordPressCategory)item).Id);
    }

    private void Tags_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is WordPressViewModel vm)
            SyncIds(vm.SelectedTagIds, e, item => ((WordPressTag)item).Id);
    }

    private static void SyncIds(ObservableCollection<int> ids, SelectionChangedEventArgs e, Func<object, int> idOf)
    {
        // Removals run before additions, and an id is added only if absent, so each id appears
        // once. For example, switching from category 3 to 5 removes 3, then adds 5. Removing an id
        // that is not present does nothing.
        foreach (var item in e.RemovedItems) ids.Remove(idOf(item));
        foreach (var item in e.AddedItems)
            if (!ids.Contains(idOf(item))) ids.Add(idOf(item));
    }

    private void SocialCard_Click(object sender, RoutedEventArgs e)
    {
        var services = (Application.Current as App)?.Services;
        if (services == null || DataContext is not WordPressViewModel vm) return;
        // ActivatorUtilities builds a new view model on each click, resolving its constructor
        // arguments from the app's services. The title is copied only when the post has one;
        // otherwise the card keeps its own default.
        var card = ActivatorUtilities.CreateInstance<SocialCardEditorViewModel>(services);
        if (!string.IsNullOrWhiteSpace(vm.PostTitle)) card.Title = vm.PostTitle;
        ShowDialog("Social card", new SocialCardEditorPopup(card), 900, 560);
    }

    private void CrossPublish_Click(object sender, RoutedEventArgs e)
    {
        var services = (Application.Current as App)?.Services;
        if (services == null || DataContext is not WordPressViewModel vm) return;
        var publish = ActivatorUtilities.CreateInstance<CrossPublishViewModel>(services);
        publish.Title = vm.PostTitle;
        publish.HtmlBody = vm.PostContent;
        publish.Excerpt = vm.PostExcerpt;
        // Only Publish maps to "publish"; every other status is sent as "draft".
        publish.Status = vm.PostStatus == WordPressPostStatus.Publish ? "publish" : "draft";
        ShowDialog("Cross-publish", new CrossPublishPopup(publish), 760, 640);
    }

    /// <summary>
    /// Opens the content modally, centred on and owned by the window hosting this view, and returns
    /// only after the dialog closes.
    /// </summary>
    private void ShowDialog(string title, UIElement content, double width, double height)
    {
        new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Owner = Window.GetWindow(this),
            Content = content
        }.ShowDialog();
    }
}
