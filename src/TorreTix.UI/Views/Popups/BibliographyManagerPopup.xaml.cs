using System.Windows.Controls;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

/// <summary>Bibliography list and entry editor; the editor hosts it in a window.</summary>
public partial class BibliographyManagerPopup : UserControl
{
    public BibliographyManagerPopup(BibliographyManagerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Loads only when the list is empty, so a view model reused across openings keeps its
        // entries. The load is started without being awaited.
        if (viewModel.Entries.Count == 0)
            _ = viewModel.LoadEntries();
    }
}
