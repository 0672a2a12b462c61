/*
 * Builds a small AcroForm PDF with PdfSharp and checks that PdfFormService lists its fields and
 * fills them. Fields are listed under dotted names with their types and current values. Filled
 * values must also be visible to a second reader, PdfPig. Read-only fields, unknown names and PDFs
 * without a form are covered too. Each test instance works in its own temporary directory, which
 * Dispose removes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using TorreTix.Core.Models;
using TorreTix.Core.Services;

namespace TorreTix.Tests.CoreTools;

public sealed class PdfFormServiceTests : IDisposable
{
    private readonly PdfFormService _forms = new();
    /// <summary>
    /// The directory is created when the test instance is constructed and deleted with its contents
    /// in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("forms").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A one-page form: text field "name", check box "agree", read-only "id", and "address" with child "city".</summary>
    private string FormPdf()
    {
        var document = new PdfDocument();
        var page = document.AddPage();

        // Registers the field as an indirect object so that other dictionaries can refer to it.
        // The field type is left out when type is null.
        PdfDictionary Field(string name, string? type, PdfDictionary? parent = null)
        {
            var field = new PdfDictionary(document);
            document.Internals.AddObject(field);
            field.Elements.SetString("/T", name);
            if (type != null) field.Elements.SetName("/FT", type);
            if (parent != null) field.Elements.SetReference("/Parent", parent);
            return field;
        }

        // Turns the field dictionary itself into a widget annotation on the page and adds it to
        // the page's annotation list.
        void Widget(PdfDictionary field, double y)
        {
            field.Elements.SetName("/Type", "/Annot");
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetRectangle("/Rect", new PdfRectangle(new XRect(50, y, 200, 20)));
            field.Elements.SetReference("/P", page);
            page.Annotations.Elements.Add(field.Reference!);
        }

        var name = Field("name", "/Tx");
        Widget(name, 700);
        var agree = Field("agree", "/Btn");
        // The check box's normal appearance has the states /Yes and /Off. It has no /V entry, so
        // it is listed as "Off".
        var states = new PdfDictionary(document);
        states.Elements["/Yes"] = new PdfDictionary(document);
        states.Elements["/Off"] = new PdfDictionary(document);
        var appearance = new PdfDictionary(document);
        appearance.Elements["/N"] = states;
        agree.Elements["/AP"] = appearance;
        var id = Field("id", "/Tx");
        id.Elements.SetString("/V", "A-1");
        // Bit 1 of /Ff is the read-only flag in the PDF form field flags.
        id.Elements.SetInteger("/Ff", 1);
        // "address" has no /FT and no widget. It only groups its child, so its kid is listed as
        // "address.city".
        var address = Field("address", null);
        var city = Field("city", "/Tx", address);
        Widget(city, 650);
        address.Elements.SetValue("/Kids", new PdfArray(document, city.Reference!));

        var form = new PdfDictionary(document);
        document.Internals.AddObject(form);
        form.Elements.SetValue("/Fields", new PdfArray(document, name.Reference!, agree.Reference!, id.Reference!, address.Reference!));
        // The catalog's /AcroForm entry is what makes the document a form at all.
        document.Internals.Catalog.Elements.SetReference("/AcroForm", form);

        var path = Path.Combine(_dir, "form.pdf");
        document.Save(path);
        return path;
    }

    [Fact]
    public void Lists_and_fills_the_form_fields()
    {
        var input = FormPdf();
        var output = Path.Combine(_dir, "filled.pdf");

        // Fields come back in /Fields order, with terminal fields only and their full dotted
        // names.
        Assert.Equal(
            [new PdfFormField("name", "Text", ""), new PdfFormField("agree", "CheckBox", "Off"),
             new PdfFormField("id", "Text", "A-1"), new PdfFormField("address.city", "Text", "")],
            _forms.ListFields(input));

        _forms.FillFields(input, output, new Dictionary<string, string>
        {
            ["name"] = "Ada Lovelace", ["agree"] = "yes", ["id"] = "B-2", ["address.city"] = "London"
        });

        var filled = _forms.ListFields(output).ToDictionary(f => f.Name, f => f.Value);
        Assert.Equal("Ada Lovelace", filled["name"]);
        Assert.Equal("Yes", filled["agree"]);
        // The read-only field keeps its old value even though a new one was supplied.
        Assert.Equal("A-1", filled["id"]); // read-only
        Assert.Equal("London", filled["address.city"]);

        // Another reader sees the values too.
        using var pig = UglyToad.PdfPig.PdfDocument.Open(output);
        Assert.True(pig.TryGetForm(out var acroForm));
        Assert.Contains(acroForm.Fields, f => f.ToString()!.Contains("Ada Lovelace"));
    }

    [Fact]
    public void Unknown_field_names_and_pdfs_without_a_form_are_errors()
    {
        var input = FormPdf();
        var output = Path.Combine(_dir, "out.pdf");
        // A name that matches no field throws instead of being skipped.
        Assert.Throws<KeyNotFoundException>(() => _forms.FillFields(input, output, new Dictionary<string, string> { ["nope"] = "x" }));

        var plain = Path.Combine(_dir, "plain.pdf");
        File.WriteAllBytes(plain, new PdfExportService().ExportToPdfBytes("No form here", ExportFormat.PlainText));
        // A PDF without an AcroForm lists no fields, but filling one is an
        // InvalidOperationException.
        Assert.Empty(_forms.ListFields(plain));
        Assert.Throws<InvalidOperationException>(() => _forms.FillFields(plain, output, new Dictionary<string, string> { ["name"] = "x" }));
    }
}
