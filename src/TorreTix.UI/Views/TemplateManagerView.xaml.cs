using System.Windows;
using System.Windows.Controls;
using TorreTix.UI.ViewModels;

namespace TorreTix.UI.Views;

public partial class TemplateManagerView : UserControl
{
    public TemplateManagerView()
    {
        InitializeComponent();
    }

    // Nothing else loads the templates: load them each time the section is shown.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without a TemplateManagerViewModel as DataContext nothing is loaded and the section
        // stays empty.
        if (DataContext is TemplateManagerViewModel vm)
            vm.LoadTemplatesCommand.Execute(null);
    }
}
