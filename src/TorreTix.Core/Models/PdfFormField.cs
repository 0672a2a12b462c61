namespace TorreTix.Core.Models;

/// <summary>
/// One AcroForm field of a PDF: its full name (parent names joined with '.'), its kind
/// (Text, CheckBox, RadioButton, ComboBox, ListBox, PushButton, Signature) and its value as text.
/// </summary>
public sealed record PdfFormField(string Name, string FieldType, string Value);
