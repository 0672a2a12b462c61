/*
 * Hosts the PDF form-field editor: the constructor binds the view model, shows its FormFields list
 * and runs the command that loads the fields. Save runs the apply command and then closes, and
 * Close only closes.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views.Popups;

public partial class PdfFormFieldsPopup : UserControl
{
    private readonly PdfViewModel _viewModel;

    public PdfFormFieldsPopup(PdfViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        FieldsList.ItemsSource = viewModel.FormFields;
        viewModel.OpenFormFieldsEditorCommand.Execute(null); // Load fields
    }

    /// <summary>
    /// The status text is set first, and the apply command then runs on this thread before the
    /// popup is closed.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Saving...";
        _viewModel.ApplyFormChangesCommand.Execute(null);
        ClosePopup();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ClosePopup();
    }

    // The host window has no title bar: let the header move it.
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Window.GetWindow(this)?.DragMove();

    /// <summary>
    /// Walks up the visual tree and acts on the nearest ancestor that is a Popup (closed by
    /// clearing IsOpen) or a Window (closed outright). With neither ancestor, the control only
    /// hides itself.
    /// </summary>
    private void ClosePopup()
    {
        DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is System.Windows.Controls.Primitives.Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            if (parent is Window window)
            {
                window.Close();
                return;
            }
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        }

        // Fallback: collapse content if not in a popup or window
        Visibility = Visibility.Collapsed;
    }
}
