using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreTix.UI.ViewModels;

/// <summary>
/// Editable model for a single PDF form field in the properties panel.
/// </summary>
public partial class PdfFormFieldEditModel : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _fieldType;

    [ObservableProperty]
    private string _value;

    public PdfFormFieldEditModel(string name, string fieldType, string value)
    {
        // Assigning the backing fields directly skips the generated setters, so construction
        // raises no property-change notifications.
        _name = name;
        _fieldType = fieldType;
        _value = value;
    }
}
