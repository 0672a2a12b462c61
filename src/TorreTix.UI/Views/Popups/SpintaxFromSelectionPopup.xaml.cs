/*
 * Turns a selected word into spintax by letting the user pick synonyms from a thesaurus. On
 * construction the trimmed word is looked up, and its distinct synonyms other than the word itself
 * are listed as chips. Each chip click toggles the synonym in a case-insensitive set and rebuilds
 * the preview. The preview text is mirrored into GeneratedSpintax, and Replace sets Accepted
 * before closing so the caller can tell a replace from a cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorreTix.Core.Interfaces;
using static TorreTix.UI.Views.VisualParent;

namespace TorreTix.UI.Views.Popups;

/// <summary>
/// Bound to each synonym chip; the click handler reads it back from the chip's DataContext.
/// </summary>
public class SynonymItem
{
    public required string Word { get; init; }
}

public partial class SpintaxFromSelectionPopup : UserControl
{
    private readonly string _originalWord;
    private readonly IThesaurusService _thesaurusService;
    private readonly List<SynonymItem> _allSynonyms = [];
    /// <summary>
    /// Chosen synonyms, matched case-insensitively; UpdatePreview appends them after the original
    /// word.
    /// </summary>
    private readonly HashSet<string> _selectedSynonyms = new(StringComparer.OrdinalIgnoreCase);

    public string? GeneratedSpintax { get; private set; }
    public bool Accepted { get; private set; }

    public SpintaxFromSelectionPopup(string selectedWord, IThesaurusService thesaurusService)
    {
        InitializeComponent();
        _originalWord = selectedWord.Trim();
        _thesaurusService = thesaurusService;
        SelectedWordLabel.Text = $"Word: \"{_originalWord}\"";
        LoadSynonyms();
        UpdatePreview();
    }

    private void LoadSynonyms()
    {
        if (!_thesaurusService.IsLoaded)
        {
            NoResultsLabel.Text = "Thesaurus not loaded.";
            NoResultsLabel.Visibility = Visibility.Visible;
            return;
        }

        var results = _thesaurusService.Lookup(_originalWord);
        // Dedupes across all entries case-insensitively, so a synonym listed under several senses,
        // or as both 'Quick' and 'quick', appears once, keeping the first spelling seen.
        var allSynonyms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in results)
        {
            foreach (var synonym in entry.Synonyms)
            {
                if (!synonym.Equals(_originalWord, StringComparison.OrdinalIgnoreCase))
                {
                    if (allSynonyms.Add(synonym))
                        _allSynonyms.Add(new SynonymItem { Word = synonym });
                }
            }
        }

        if (_allSynonyms.Count == 0)
            NoResultsLabel.Visibility = Visibility.Visible;

        SynonymList.ItemsSource = _allSynonyms;
    }

    private void Synonym_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SynonymItem item) return;

        if (_selectedSynonyms.Contains(item.Word))
        {
            _selectedSynonyms.Remove(item.Word);
            SetChipSelected(fe, false);
        }
        else
        {
            _selectedSynonyms.Add(item.Word);
            SetChipSelected(fe, true);
        }
        UpdatePreview();
    }

    private static void SetChipSelected(FrameworkElement fe, bool selected)
    {
        // The click may come from an element inside the chip, so fall back to FindParent to reach
        // a Border; if none is found, nothing is restyled.
        var border = fe as Border ?? FindParent<Border>(fe);
        if (border == null) return;

        if (selected)
        {
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));
            border.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xF4, 0x43, 0x36));
        }
        else
        {
            border.BorderBrush = Brushes.Transparent;
            // A resource reference rather than a fixed brush, so the unselected background follows
            // the theme's BackgroundTertiary.
            border.SetResourceReference(Border.BackgroundProperty, "BackgroundTertiary");
        }
    }

    private void UpdatePreview()
    {
        var allWords = new List<string> { _originalWord };
        allWords.AddRange(_selectedSynonyms);
        // Example: 'fast' with 'quick' and 'rapid' selected gives {fast|quick|rapid}; with nothing
        // selected the plain word is shown without braces.
        if (allWords.Count <= 1)
            SpintaxPreview.Text = _originalWord;
        else
            SpintaxPreview.Text = "{" + string.Join("|", allWords) + "}";

        // Updated on every toggle, so the caller can read the final text after the popup closes.
        GeneratedSpintax = SpintaxPreview.Text;
    }

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        ClosePopup();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ClosePopup();
    }

    private void ClosePopup()
    {
        // Starts from the logical parent, since a Popup child's visual root is not the Popup, then
        // climbs visual ancestors; if no Popup turns up, the control only hides itself.
        DependencyObject? parent = LogicalTreeHelper.GetParent(this) ?? VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
        Visibility = Visibility.Collapsed;
    }
}
