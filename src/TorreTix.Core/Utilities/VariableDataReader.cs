/*
 * Turns tabular text into a list of case-insensitive name-to-value maps, one per row. Parse relies
 * on ReadCsv, a character-by-character splitter that understands quoted fields, and pairs each
 * later record with the trimmed names of the first. ParseJson accepts a single object or an array
 * of objects and turns each property value into a string.
 */
using System.Text;
using System.Text.Json;

namespace TorreTix.Core.Utilities;

/// <summary>Reads rows of spintax variables from CSV (first row = names) or JSON (objects).</summary>
public static class VariableDataReader
{
    /// <summary>
    /// Blank header names drop their column, short records fill missing columns with empty text,
    /// and extra cells are ignored. For example, a header name,age followed by Ann gives name = Ann
    /// and an empty age. Names differing only in case keep the later column's value.
    /// </summary>
    public static IReadOnlyList<Dictionary<string, string>> Parse(string csv)
    {
        var records = ReadCsv(csv ?? string.Empty);
        var rows = new List<Dictionary<string, string>>();
        if (records.Count == 0) return rows;

        var names = records[0].Select(n => n.Trim()).ToList();
        foreach (var record in records.Skip(1))
        {
            if (record.All(string.IsNullOrWhiteSpace)) continue;
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Count; i++)
            {
                if (names[i].Length > 0) row[names[i]] = i < record.Count ? record[i] : string.Empty;
            }
            rows.Add(row);
        }
        return rows;
    }

    public static IReadOnlyList<Dictionary<string, string>> ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : [doc.RootElement];

        var rows = new List<Dictionary<string, string>>();
        // Array items that are not objects are skipped, and a lone root that is not an object
        // gives no rows.
        foreach (var item in items.Where(i => i.ValueKind == JsonValueKind.Object))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in item.EnumerateObject())
            {
                // Strings keep their unescaped value; other kinds use the element's text, so 42
                // becomes "42".
                row[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? string.Empty
                    : property.Value.ToString();
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Splits on commas and on LF, CR or CRLF outside quotes; inside quotes, commas and line breaks
    /// are kept and a doubled quote yields one quote character.
    /// </summary>
    private static List<List<string>> ReadCsv(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') inQuotes = false;
                else field.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one break, so it does not produce an empty record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString()); field.Clear();
                records.Add(record); record = [];
            }
            else field.Append(c);
        }
        // Flushes the text after the last break; a trailing newline leaves nothing to flush, so it
        // adds no empty record.
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            records.Add(record);
        }
        return records;
    }
}
