/*
 * Holds one browser tab's title, URL and loading flag as observable properties; a new tab starts
 * titled "New Tab".
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreTix.UI.ViewModels;

public partial class BrowserTabViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title = "New Tab";

    [ObservableProperty]
    private string _url = string.Empty;

    [ObservableProperty]
    private bool _isLoading;
}
