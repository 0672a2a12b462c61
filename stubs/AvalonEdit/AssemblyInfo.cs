// Stand-in for ICSharpCode.AvalonEdit (not served): the XAML namespace TorreTix's editor markup names.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
