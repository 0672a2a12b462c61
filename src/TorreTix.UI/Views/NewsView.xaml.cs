/*
 * Code-behind for the news section; it only loads its markup.
 */
using System.Windows.Controls;

namespace TorreTix.UI.Views;

public partial class NewsView : UserControl
{
    public NewsView()
    {
        InitializeComponent();
    }
}
