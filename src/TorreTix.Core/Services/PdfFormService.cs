using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using TorreTix.Core.Models;

namespace TorreTix.Core.Services;

/// <summary>Lists the AcroForm fields of a PDF and writes a copy with filled-in values (PDFsharp).</summary>
public class PdfFormService
{
    /// <summary>
    /// Compared case-insensitively after trimming. Any other value, including null or empty,
    /// unticks the box.
    /// </summary>
    private static readonly HashSet<string> TrueWords = new(StringComparer.OrdinalIgnoreCase) { "yes", "true", "on", "1", "checked", "x" };

    /// <summary>Every terminal field of the form, in document order; empty when the PDF has no form.</summary>
    public IReadOnlyList<PdfFormField> ListFields(string pdfPath)
    {
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        var result = new List<PdfFormField>();
        if (FormOf(document) is { } form)
            Collect(form.Fields, null, result);
        return result;
    }

    /// <summary>
    /// Writes <paramref name="inputPath"/> to <paramref name="outputPath"/> with each named field
    /// set: text and choice fields take the text, check boxes are ticked by yes/true/on/1. Read-only
    /// fields are left as they are; a name the form lacks is an error.
    /// </summary>
    public void FillFields(string inputPath, string outputPath, IReadOnlyDictionary<string, string> values)
    {
        using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
        var form = FormOf(document) ?? throw new InvalidOperationException("The PDF has no form fields.");
        PdfFontSetup.EnsureInitialized(); // text fields draw their new appearance

        foreach (var (name, value) in values)
        {
            // An unknown name throws before Save is reached, so no output file is written, even
            // though earlier values were already applied in memory.
            var field = form.Fields[name] ?? throw new KeyNotFoundException($"The form has no field named '{name}'.");
            // Read-only fields are skipped without any error.
            if (field.ReadOnly) continue;

            switch (field)
            {
                case PdfTextField text:
                    text.Text = value ?? string.Empty;
                    break;
                case PdfCheckBoxField checkBox:
                    checkBox.Checked = TrueWords.Contains(value?.Trim() ?? string.Empty);
                    break;
                // Choice values are written straight to /V as a string, with no check against the
                // field's options.
                case PdfComboBoxField or PdfListBoxField:
                    field.Elements.SetString(PdfAcroField.Keys.V, value ?? string.Empty);
                    break;
                case PdfRadioButtonField:
                    // The value is stored as a PDF name, and a leading slash in the input is
                    // optional: "Yes" and "/Yes" both become /Yes.
                    field.Elements.SetName(PdfAcroField.Keys.V, "/" + (value ?? string.Empty).Trim().TrimStart('/'));
                    break;
            }
        }

        // Viewers rebuild the appearance of fields whose value changed here.
        form.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);
        document.Save(outputPath);
    }

    // PDFsharp's AcroForm getter throws for a PDF without a form.
    private static PdfAcroForm? FormOf(PdfDocument document)
        => document.Internals.Catalog.Elements.ContainsKey("/AcroForm") ? document.AcroForm : null;

    private static void Collect(PdfAcroField.PdfAcroFieldCollection fields, string? parent, List<PdfFormField> result)
    {
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // Names are fully qualified with dots: field "b" under "a" is listed as "a.b".
            var name = parent is null ? field.Name : parent + "." + field.Name;

            // Kids without names of their own are the widgets of this field, not sub-fields.
            if (field.HasKids && field.Fields.Count > 0 && field.Fields[0].Elements.ContainsKey(PdfAcroField.Keys.T))
            {
                Collect(field.Fields, name, result);
                continue;
            }

            result.Add(new PdfFormField(name, Kind(field), ValueOf(field)));
        }
    }

    private static string Kind(PdfAcroField field) => field switch
    {
        PdfTextField => "Text",
        PdfCheckBoxField => "CheckBox",
        PdfRadioButtonField => "RadioButton",
        PdfComboBoxField => "ComboBox",
        PdfListBoxField => "ListBox",
        PdfPushButtonField => "PushButton",
        PdfSignatureField => "Signature",
        _ => "Unknown"
    };

    /// <summary>
    /// Check boxes report Yes or Off, and names lose their slash, matching what FillFields accepts
    /// back.
    /// </summary>
    private static string ValueOf(PdfAcroField field) => field switch
    {
        PdfTextField text => text.Text,
        PdfCheckBoxField checkBox => checkBox.Checked ? "Yes" : "Off",
        _ => field.Elements.GetValue(PdfAcroField.Keys.V) switch
        {
            PdfString s => s.Value,
            PdfName n => n.Value.TrimStart('/'),
            _ => string.Empty
        }
    };
}
