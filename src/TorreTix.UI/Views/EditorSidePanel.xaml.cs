/*
 * Shows one side panel section at a time, chosen by the view model's Mode, and passes clicks and
 * key presses in the panel on to view model commands. When the DataContext changes, the
 * PropertyChanged subscription moves from the old view model to the new one and the visible
 * section is synced at once. After that, only changes to Mode cause a resync. The annotations and
 * backlinks sections take their DataContext from two settable properties, which are applied each
 * time their mode is shown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorreTix.UI.ViewModels;
using static TorreTix.UI.Views.VisualParent;

namespace TorreTix.UI.Views;

public partial class EditorSidePanel : UserControl
{
    public EditorSidePanel()
    {
        InitializeComponent();
        // The handler is attached in the constructor, so it also catches the first DataContext
        // assigned after construction.
        DataContextChanged += OnDataContextChanged;
    }

    private EditorSidePanelViewModel? ViewModel => DataContext as EditorSidePanelViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is EditorSidePanelViewModel oldVm)
        {
            // Unsubscribing means a replaced view model can no longer switch sections in this
            // panel.
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        if (e.NewValue is EditorSidePanelViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            // Syncs right away because the new view model may already hold a Mode, and no change
            // event would report it.
            SyncMode();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change is ignored.
        if (e.PropertyName == nameof(EditorSidePanelViewModel.Mode))
        {
            SyncMode();
        }
    }

    private void SyncMode()
    {
        // With no matching view model, the sections keep whatever visibility they already had.
        if (ViewModel == null) return;

        // Every section is collapsed first so that only the chosen one ends up visible. A Mode not
        // handled by the switch leaves all sections collapsed and the header text unchanged.
        ThesaurusPanel.Visibility = Visibility.Collapsed;
        AiResultPanel.Visibility = Visibility.Collapsed;
        OutlinePanel.Visibility = Visibility.Collapsed;
        SpintaxPreviewPanel.Visibility = Visibility.Collapsed;
        PublishPanel.Visibility = Visibility.Collapsed;
        ScrapePanel.Visibility = Visibility.Collapsed;
        TemplatesPanel.Visibility = Visibility.Collapsed;
        EmailPanel.Visibility = Visibility.Collapsed;
        ChatPanel.Visibility = Visibility.Collapsed;
        AnnotationsPanel.Visibility = Visibility.Collapsed;
        BacklinksPanel.Visibility = Visibility.Collapsed;

        switch (ViewModel.Mode)
        {
            case SidePanelMode.Thesaurus:
                ThesaurusPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Thesaurus";
                break;
            case SidePanelMode.AiResult:
                AiResultPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "AI Result";
                break;
            case SidePanelMode.Outline:
                OutlinePanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Document Outline";
                break;
            case SidePanelMode.SpintaxPreview:
                SpintaxPreviewPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Spintax Preview";
                break;
            case SidePanelMode.Publish:
                PublishPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Publish";
                break;
            case SidePanelMode.Scrape:
                ScrapePanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Quick Scrape";
                break;
            case SidePanelMode.Templates:
                TemplatesPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Templates";
                break;
            case SidePanelMode.Email:
                EmailPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "Email";
                break;
            case SidePanelMode.Chat:
                ChatPanel.Visibility = Visibility.Visible;
                HeaderText.Text = "AI Chat";
                break;
            case SidePanelMode.Annotations:
                AnnotationsPanel.Visibility = Visibility.Visible;
                // The DataContext is assigned only here. Setting AnnotationsPanelDataContext while
                // this mode is already showing takes effect only on the next sync into this mode.
                AnnotationsPanel.DataContext = AnnotationsPanelDataContext;
                HeaderText.Text = "Annotations";
                break;
            case SidePanelMode.Backlinks:
                BacklinksPanel.Visibility = Visibility.Visible;
                BacklinksPanel.DataContext = BacklinksPanelDataContext;
                HeaderText.Text = "Backlinks";
                break;
        }
    }

    /// <summary>DataContext for the annotations panel.</summary>
    public object? AnnotationsPanelDataContext { get; set; }

    /// <summary>DataContext for the backlinks panel (the editor view model, which holds the incoming links).</summary>
    public EditorViewModel? BacklinksPanelDataContext { get; set; }

    private void Backlink_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements whose data is not a BacklinkEntity do nothing, as do clicks while
        // BacklinksPanelDataContext is null.
        if (sender is FrameworkElement { DataContext: TorreTix.Data.Entities.BacklinkEntity link })
            BacklinksPanelDataContext?.OpenBacklinkCommand.Execute(link);
    }

    private void Synonym_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not string word) return;
        
        // Ctrl+click toggles the word's selection, and a plain click replaces the word at once
        // (see the else branch).
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ViewModel?.ToggleSynonymCommand.Execute(word);
            
            // Find the parent border to update its selection visual
            var parentBorder = fe as Border ?? FindParent<Border>(fe);
            // If the clicked element is itself a Border, that Border is used. Otherwise the
            // nearest Border ancestor from FindParent is used.
            if (parentBorder != null)
            {
                // This check runs after the toggle, so the visual shows the word's new state.
                // Selected words get a red border and the same red at alpha 51 of 255, about 20
                // percent, as the background.
                if (ViewModel?.SelectedSynonyms.Contains(word) == true)
                {
                    parentBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336")); // Red
                    parentBorder.Background = new SolidColorBrush(Color.FromArgb(51, 244, 67, 54));
                }
                else
                {
                    // Restore default style
                    parentBorder.BorderBrush = Brushes.Transparent;
                    // A resource reference is used instead of a fixed brush, so the background
                    // keeps following the BackgroundTertiary resource if it changes.
                    parentBorder.SetResourceReference(Border.BackgroundProperty, "BackgroundTertiary");
                }
            }
        }
        else
        {
            ViewModel?.ReplaceWithSynonymCommand.Execute(word);
        }
    }

    private void Heading_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not HeadingItem heading) return;
        ViewModel?.NavigateToHeadingCommand.Execute(heading);
    }

    private void Antonym_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not string word) return;
        ViewModel?.LookupWordCommand.Execute(word);
    }
    private void Template_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on items that are not SidePanelTemplateItem are ignored.
        if (sender is not FrameworkElement fe || fe.DataContext is not SidePanelTemplateItem item) return;
        ViewModel?.SelectTemplateCommand.Execute(item);
    }

    private void ChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Enter sends the message. Enter with Shift is not handled here and is left
        // to the text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Marking the event handled stops the Enter key from being processed further by the
            // text box.
            e.Handled = true;
            // The scroll is queued on the dispatcher rather than run at once, so the new message
            // can be added and laid out before the viewer scrolls to the end.
            ViewModel?.SendChatMessageCommand.Execute(null);
            // Scroll chat to bottom
            Dispatcher.InvokeAsync(() => ChatScrollViewer?.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Looks up the search box by name and does nothing if it is not found or is not a TextBox.
    /// </summary>
    public void FocusSearch()
    {
        (FindName("ThesaurusSearchBox") as TextBox)?.Focus();
    }
}
