/*
 * Checks spintax source in two passes and reports each finding as a Diagnostic with a code, a
 * severity and a position. Validate first runs six scans over the raw string, then walks the
 * parsed tree recursively from the root at depth 0. All checks append to one list that the calling
 * method creates and returns. GetInfoDiagnostics is a separate entry point: it builds statistics
 * from VariantCounter and from local tree walks. The text scans track line and column themselves,
 * starting at 1 and resetting after each '\n'. The tree checks copy their positions from the
 * nodes.
 */
using System.Text.RegularExpressions;
using TorreTix.Spintax.Analytics;
using TorreTix.Spintax.Parser.Ast;

namespace TorreTix.Spintax.Validation;

/// <summary>
/// Validates spintax AST and produces diagnostics with error codes and positions.
/// </summary>
public class SpintaxValidator
{
    /// <summary>
    /// Groups deeper than this limit get E011. Depths above 5 up to and including this limit get
    /// W005, so with a limit of 5 or less W005 never fires.
    /// </summary>
    private readonly int _maxNestingDepth;
    /// <summary>
    /// When this set is empty, every W011 undefined-variable check is skipped rather than flagging
    /// all names.
    /// </summary>
    private readonly HashSet<string> _knownVariables;

    public SpintaxValidator(int maxNestingDepth = 10, IEnumerable<string>? knownVariables = null)
    {
        _maxNestingDepth = maxNestingDepth;
        // A null list gives an empty set, which turns off W011. OrdinalIgnoreCase makes "Name" and
        // "name" the same known variable.
        _knownVariables = knownVariables != null ? new HashSet<string>(knownVariables, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates a spintax AST and returns all diagnostics.
    /// </summary>
    public List<Diagnostic> Validate(DocumentNode document, string originalText)
    {
        // Results come back in check order, not sorted by position: all text-scan findings,
        // grouped scan by scan, then tree findings in depth-first order.
        var diagnostics = new List<Diagnostic>();

        // Pre-parse checks on the original text
        ValidateBraceMatching(originalText, diagnostics);
        // Each scan rereads the whole string with its own counters, so one character can draw
        // diagnostics from several scans. For example, "\q{" gives E006 here and also counts as an
        // unclosed brace in the matching scan.
        ValidateEscapeSequences(originalText, diagnostics);
        ValidateTrailingBackslash(originalText, diagnostics);
        ValidateConsecutiveSpinGroups(originalText, diagnostics);
        ValidateZeroWidthCharacters(originalText, diagnostics);
        ValidateNonAsciiBraces(originalText, diagnostics);

        // AST-based checks
        ValidateNode(document, diagnostics, 0);

        // Nothing is sorted or deduplicated before returning.
        return diagnostics;
    }

    /// <summary>
    /// Gets informational diagnostics (totals, statistics).
    /// </summary>
    public List<Diagnostic> GetInfoDiagnostics(DocumentNode document, string originalText)
    {
        var diagnostics = new List<Diagnostic>();
        // The counter supplies the I001 variant total and the I003 minimum and maximum output
        // lengths.
        var counter = new VariantCounter();

        // I001: Total unique variants
        var totalVariants = counter.Count(document);
        diagnostics.Add(new Diagnostic
        {
            Code = "I001",
            Message = $"Total unique variants: {totalVariants}",
            Severity = DiagnosticSeverity.Info,
            Position = 0,
            Line = 1,
            Column = 1
        });

        // I002: Spin density
        var spintaxCharCount = CountSpintaxChars(originalText);
        // Worked example: for "a{b|c}" CountSpintaxChars returns 5 ('{', 'b', '|', 'c', '}'), and
        // the length is 6, so density is 83.3%.
        var totalChars = originalText.Length;
        // Empty text reports 0 instead of dividing 0 by 0, which in double arithmetic would print
        // NaN.
        var density = totalChars > 0 ? (double)spintaxCharCount / totalChars * 100 : 0;
        diagnostics.Add(new Diagnostic
        {
            Code = "I002",
            Message = $"Spin density: {density:F1}% ({spintaxCharCount}/{totalChars} characters)",
            Severity = DiagnosticSeverity.Info,
            Position = 0,
            Line = 1,
            Column = 1
        });

        // I003: Length range
        var (minLength, maxLength) = counter.GetLengthRange(document);
        diagnostics.Add(new Diagnostic
        {
            Code = "I003",
            Message = $"Output length range: {minLength}–{maxLength} characters",
            Severity = DiagnosticSeverity.Info,
            Position = 0,
            Line = 1,
            Column = 1
        });

        // I006: Maximum nesting depth
        var maxDepth = GetMaxNestingDepth(document, 0);
        // The depth counts levels from 0 at the root, so plain text reports 0 and a single flat
        // group reports 1.
        diagnostics.Add(new Diagnostic
        {
            Code = "I006",
            Message = $"Maximum nesting depth: {maxDepth}",
            Severity = DiagnosticSeverity.Info,
            Position = 0,
            Line = 1,
            Column = 1
        });

        // I007: Variables referenced
        var variablesFound = new List<string>();
        // Both conditional variable names and %name% references are gathered, duplicates included,
        // in tree order.
        CollectVariables(document, variablesFound);
        // I007 is left out entirely when the document references no variables.
        if (variablesFound.Count > 0)
        {
            // The case-insensitive Distinct lists names that differ only in case once.
            diagnostics.Add(new Diagnostic
            {
                Code = "I007",
                Message = "Variables referenced: " + string.Join(", ", variablesFound.Distinct(StringComparer.OrdinalIgnoreCase)),
                Severity = DiagnosticSeverity.Info,
                Position = 0,
                Line = 1,
                Column = 1
            });
        }

        // I005: Simplifiable nested groups
        FindSimplifiableGroups(document, diagnostics);

        // I005 entries are appended last, one per simplifiable group found.
        return diagnostics;
    }

    // ==================== Pre-parse validation ====================

    private void ValidateBraceMatching(string text, List<Diagnostic> diagnostics)
    {
        // Only ASCII braces that are not escaped change this count. Fullwidth lookalikes are
        // handled by ValidateNonAsciiBraces.
        int braceDepth = 0;
        int line = 1;
        int column = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // Skip escaped characters
            if (c == '\\' && i + 1 < text.Length)
            {
                // The escaped character is consumed without inspection, so an escaped '\n' does
                // not advance the line counter; the column just grows by 2. A backslash that is
                // the last character falls through as an ordinary character.
                i++; // skip next char
                column += 2;
                continue;
            }

            if (c == '{')
            {
                braceDepth++;
            }
            else if (c == '}')
            {
                braceDepth--;
                // Worked example: for "}{", the '}' at index 0 drops the depth to -1 and gets E001
                // at position 0. The '{' then leaves depth 1, which is reported as unclosed after
                // the loop.
                if (braceDepth < 0)
                {
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "E001",
                        Message = "Unmatched closing brace",
                        Severity = DiagnosticSeverity.Error,
                        Position = i,
                        Line = line,
                        Column = column
                    });
                    // Resetting to 0 keeps later pairs balanced on their own. A negative count
                    // would otherwise swallow later opening braces and hide unclosed ones.
                    braceDepth = 0; // Reset to continue checking
                }
            }

            if (c == '\n')
            {
                line++;
                // Setting 0 here and incrementing below makes the character after a newline column
                // 1.
                column = 0;
            }
            column++;
        }

        // All unclosed braces are folded into a single E001 with a count, placed at the last
        // character. Line and column point one past it.
        if (braceDepth > 0)
        {
            diagnostics.Add(new Diagnostic
            {
                Code = "E001",
                Message = $"Unclosed brace(s): {braceDepth} opening brace(s) without matching close",
                Severity = DiagnosticSeverity.Error,
                Position = text.Length - 1,
                Line = line,
                Column = column
            });
        }
    }

    /// <summary>
    /// This is a pure scan with no instance state, like the other static text checks.
    /// </summary>
    private static void ValidateEscapeSequences(string text, List<Diagnostic> diagnostics)
    {
        int line = 1;
        int column = 1;

        for (int i = 0; i < text.Length; i++)
        {
            // A backslash that is the final character is not checked here;
            // ValidateTrailingBackslash reports it as E012.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                char nextChar = text[i + 1];
                
                // Valid escape sequences
                bool isValid = nextChar == '\\' || nextChar == '{' || nextChar == '}' || 
                              nextChar == '%' || nextChar == '|';

                // Only backslash, '{', '}', '%' and '|' may follow a backslash. For example, a
                // backslash followed by 'n' gives E006 "Invalid escape sequence: \n" at the
                // backslash's position.
                if (!isValid)
                {
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "E006",
                        Message = $"Invalid escape sequence: \\{nextChar}",
                        Severity = DiagnosticSeverity.Error,
                        Position = i,
                        Line = line,
                        Column = column
                    });
                }

                // Consuming the escaped character means the second backslash of an escaped
                // backslash pair is never read as starting a new escape. With two backslashes then
                // '{', the brace stays unescaped.
                i++; // Skip next char
                column++;
            }

            // After the skip, i may point at the escaped character. An escaped newline still
            // advances the line here.
            if (i < text.Length && text[i] == '\n')
            {
                line++;
                column = 0;
            }
            column++;
        }
    }

    private static void ValidateTrailingBackslash(string text, List<Diagnostic> diagnostics)
    {
        // Only an odd run of trailing backslashes counts. One or three at the end leaves a
        // dangling escape; two form an escaped backslash and pass.
        if (text.Length > 0 && text[text.Length - 1] == '\\')
        {
            // Check if it's actually part of an even backslash count
            int backslashCount = 0;
            for (int i = text.Length - 1; i >= 0 && text[i] == '\\'; i--)
            {
                backslashCount++;
            }

            // If odd number of backslashes at the end, it's a trailing escape
            if (backslashCount % 2 == 1)
            {
                // Calculate line and column
                int line = 1;
                int column = 1;
                for (int i = 0; i < text.Length - 1; i++)
                {
                    if (text[i] == '\n')
                    {
                        line++;
                        column = 0;
                    }
                    column++;
                }

                diagnostics.Add(new Diagnostic
                {
                    Code = "E012",
                    Message = "Trailing backslash at end of document",
                    Severity = DiagnosticSeverity.Error,
                    Position = text.Length - 1,
                    Line = line,
                    Column = column
                });
            }
        }
    }

    /// <summary>
    /// W010 flags a top-level group opening right where the previous one closed, as in
    /// "{a|b}{c|d}".
    /// </summary>
    private static void ValidateConsecutiveSpinGroups(string text, List<Diagnostic> diagnostics)
    {
        int depth = 0;
        // Starting at -2 keeps a '{' at index 0 from matching i - 1 = -1 and being flagged as
        // adjacent.
        int lastGroupEndPos = -2;
        int line = 1;
        int column = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // Escaped braces neither change the depth nor end a group, so "{a}\{" is not flagged.
            if (c == '\\' && i + 1 < text.Length)
            {
                i++; // skip escaped char
                column++;
                if (i < text.Length && text[i] == '\n')
                {
                    line++;
                    column = 0;
                }
                column++;
                continue;
            }

            if (c == '{')
            {
                // Only depth 0 is checked, so adjacent groups inside another group, as in
                // "{{a}{b}}", draw no W010.
                if (depth == 0 && lastGroupEndPos == i - 1)
                {
                    // W010: Consecutive spin groups with no text separator
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "W010",
                        Message = "Consecutive spin groups with no separator between them",
                        Severity = DiagnosticSeverity.Warning,
                        Position = i,
                        Line = line,
                        Column = column
                    });
                }
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // Only the closing brace that returns the depth to 0 is remembered; inner
                    // closings are ignored.
                    lastGroupEndPos = i;
                }
            }

            if (c == '\n')
            {
                line++;
                column = 0;
            }
            column++;
        }
    }

    /// <summary>
    /// Each zero-width character gets its own W014, so a run of three gives three warnings.
    /// </summary>
    private static void ValidateZeroWidthCharacters(string text, List<Diagnostic> diagnostics)
    {
        int line = 1;
        int column = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // These five code points are matched exactly; any other invisible character passes.
            bool isZeroWidth = c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\uFEFF' || c == '\u2060';

            if (isZeroWidth)
            {
                string charName = c switch
                {
                    '\u200B' => "Zero-Width Space",
                    '\u200C' => "Zero-Width Non-Joiner",
                    '\u200D' => "Zero-Width Joiner",
                    '\uFEFF' => "Byte Order Mark",
                    '\u2060' => "Word Joiner",
                    _ => "Zero-Width Character"
                };

                diagnostics.Add(new Diagnostic
                {
                    Code = "W014",
                    Message = $"Zero-width character detected: {charName} (U+{((int)c):X4})",
                    Severity = DiagnosticSeverity.Warning,
                    Position = i,
                    Line = line,
                    Column = column
                });
            }

            if (c == '\n')
            {
                line++;
                column = 0;
            }
            column++;
        }
    }

    /// <summary>
    /// Fullwidth brace and pipe forms draw W015 with the ASCII character to use instead. The other
    /// scans do not treat them as syntax, so they never affect E001 or W010.
    /// </summary>
    private static void ValidateNonAsciiBraces(string text, List<Diagnostic> diagnostics)
    {
        int line = 1;
        int column = 1;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            string? replacement = c switch
            {
                '｛' => "{",
                '｝' => "}",
                '｜' => "|",
                _ => null
            };

            if (replacement != null)
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W015",
                    Message = $"Non-ASCII character U+{((int)c):X4} detected — did you mean '{replacement}'?",
                    Severity = DiagnosticSeverity.Warning,
                    Position = i,
                    Line = line,
                    Column = column
                });
            }

            if (c == '\n')
            {
                line++;
                column = 0;
            }
            column++;
        }
    }

    // ==================== AST validation ====================

    private void ValidateNode(SpintaxNode node, List<Diagnostic> diagnostics, int depth)
    {
        // Text nodes and any other node types fall through with no checks.
        switch (node)
        {
            case DocumentNode doc:
                // Document children keep the caller's depth, so a top-level group is validated at
                // depth 0.
                foreach (var child in doc.Children)
                    ValidateNode(child, diagnostics, depth);
                break;

            case SpinGroupNode group:
                // Each group runs all its own checks before recursing, so its diagnostics come
                // before those of its nested nodes.
                ValidateSpinGroup(group, diagnostics, depth);
                break;

            case ConditionalNode conditional:
                // The conditional itself is not depth-checked, but its branches count one level
                // deeper, like a group's options.
                ValidateConditional(conditional, diagnostics, depth);
                break;

            case VariableNode variable:
                ValidateVariable(variable, diagnostics);
                break;
        }
    }

    private void ValidateSpinGroup(SpinGroupNode group, List<Diagnostic> diagnostics, int depth)
    {
        // E002: Empty spin group
        if (group.Options.Count == 0)
        {
            // E002 and W001 exclude each other because they test different option counts.
            diagnostics.Add(new Diagnostic
            {
                Code = "E002",
                Message = "Empty spin group",
                Severity = DiagnosticSeverity.Error,
                Position = group.Position,
                Line = group.Line,
                Column = group.Column
            });
        }

        // W001: Single option
        if (group.Options.Count == 1)
        {
            diagnostics.Add(new Diagnostic
            {
                Code = "W001",
                Message = "Spin group has only one option — no variation will be produced",
                Severity = DiagnosticSeverity.Warning,
                Position = group.Position,
                Line = group.Line,
                Column = group.Column
            });
        }

        // E011: Nesting depth
        if (depth > _maxNestingDepth)
        {
            // With the default limit of 10, depths 6 to 10 get W005 and 11 or more get E011, never
            // both for one group.
            diagnostics.Add(new Diagnostic
            {
                Code = "E011",
                Message = $"Nesting depth {depth} exceeds maximum of {_maxNestingDepth}",
                Severity = DiagnosticSeverity.Error,
                Position = group.Position,
                Line = group.Line,
                Column = group.Column
            });
        }

        // W005: Deep nesting (above depth 5)
        if (depth > 5 && depth <= _maxNestingDepth)
        {
            diagnostics.Add(new Diagnostic
            {
                Code = "W005",
                Message = $"Nesting depth {depth} is excessive — consider simplifying",
                Severity = DiagnosticSeverity.Warning,
                Position = group.Position,
                Line = group.Line,
                Column = group.Column
            });
        }

        // Extract option texts for comparisons
        var optionTexts = new List<string>();
        // Options are rebuilt into source-like strings, so nested groups and variables take part
        // in every comparison below as literal text.
        foreach (var option in group.Options)
        {
            optionTexts.Add(GetOptionText(option));
        }

        // W002: Duplicate options
        var seenOptions = new HashSet<string>();
        // The default string comparer is ordinal and case-sensitive, so "Hi" and "hi" are not
        // duplicates. Only repeats after the first are reported: for "{a|b|a|a}" the third and
        // fourth options each get W002.
        for (int i = 0; i < optionTexts.Count; i++)
        {
            if (!seenOptions.Add(optionTexts[i]))
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W002",
                    Message = $"Duplicate option: \"{Truncate(optionTexts[i], 30)}\"",
                    Severity = DiagnosticSeverity.Warning,
                    Position = group.Options[i].Position,
                    Line = group.Options[i].Line,
                    Column = group.Options[i].Column
                });
            }
        }

        // W003: Empty option
        foreach (var option in group.Options)
        {
            // The test is on child nodes, not text length, so an option holding only an empty text
            // node passes this check.
            if (option.Children.Count == 0)
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W003",
                    Message = "Empty option in spin group",
                    Severity = DiagnosticSeverity.Warning,
                    Position = option.Position,
                    Line = option.Line,
                    Column = option.Column
                });
            }
        }

        // W004: Weights don't sum to 100
        if (group.Options.Any(o => o is WeightedOptionNode))
        {
            // Unweighted options add nothing to the sum. Weights 30 and 50 plus one unweighted
            // option total 80, which gives W004.
            int totalWeight = group.Options.OfType<WeightedOptionNode>().Sum(w => w.WeightPercent);
            if (totalWeight != 100)
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W004",
                    Message = $"Weighted options sum to {totalWeight}% (expected 100%)",
                    Severity = DiagnosticSeverity.Warning,
                    Position = group.Position,
                    Line = group.Line,
                    Column = group.Column
                });
            }
        }

        // E009: Invalid weight
        foreach (var weighted in group.Options.OfType<WeightedOptionNode>())
        {
            // Each out-of-range weight gets its own E009, and it still counts toward the W004
            // total above.
            if (weighted.WeightPercent < 1 || weighted.WeightPercent > 100)
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "E009",
                    Message = $"Invalid weight: {weighted.WeightPercent}% (must be 1–100)",
                    Severity = DiagnosticSeverity.Error,
                    Position = weighted.Position,
                    Line = weighted.Line,
                    Column = weighted.Column
                });
            }
        }

        // W006: Option length extreme (only when 2+ options)
        if (optionTexts.Count >= 2)
        {
            var lengths = optionTexts.Select(t => t.Length).ToList();
            // Worked example: nine options of length 1 and one of length 40 average 4.9. Since 40
            // > 24.5, only the long option gets W006.
            var avg = lengths.Average();
            // When every option is empty, the average is 0 and the check is skipped.
            if (avg > 0)
            {
                for (int i = 0; i < lengths.Count; i++)
                {
                    if (lengths[i] > avg * 5)
                    {
                        diagnostics.Add(new Diagnostic
                        {
                            Code = "W006",
                            Message = $"Option is much longer ({lengths[i]} chars) than average ({avg:F0} chars)",
                            Severity = DiagnosticSeverity.Warning,
                            Position = group.Options[i].Position,
                            Line = group.Options[i].Line,
                            Column = group.Options[i].Column
                        });
                    }
                }
            }
        }

        // W007: Inconsistent ending punctuation (only when 2+ options)
        if (optionTexts.Count >= 2)
        {
            // Empty options are excluded so that they do not count as lacking punctuation. For
            // "{Hi!|Hello}", one of two options ends in '!', which gives W007.
            var validTexts = optionTexts.Where(t => t.Length > 0).ToList();
            if (validTexts.Count >= 2)
            {
                // Only '!', '.' and '?' count as ending punctuation; other marks such as ',' or
                // ':' are treated as none.
                int withEndPunct = validTexts.Count(t => t[t.Length - 1] == '!' || t[t.Length - 1] == '.' || t[t.Length - 1] == '?');
                if (withEndPunct > 0 && withEndPunct < validTexts.Count)
                {
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "W007",
                        Message = "Options have inconsistent ending punctuation",
                        Severity = DiagnosticSeverity.Warning,
                        Position = group.Position,
                        Line = group.Line,
                        Column = group.Column
                    });
                }
            }
        }

        // W008: Inconsistent capitalization at start (only when 2+ options)
        if (optionTexts.Count >= 2)
        {
            var validTexts = optionTexts.Where(t => t.Length > 0).ToList();
            if (validTexts.Count >= 2)
            {
                // Characters that are neither upper nor lower case, such as digits, count toward
                // neither side, so "{1st|First}" is not flagged.
                bool hasUpper = validTexts.Any(t => char.IsUpper(t[0]));
                bool hasLower = validTexts.Any(t => char.IsLower(t[0]));
                if (hasUpper && hasLower)
                {
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "W008",
                        Message = "Options have inconsistent capitalization at start",
                        Severity = DiagnosticSeverity.Warning,
                        Position = group.Position,
                        Line = group.Line,
                        Column = group.Column
                    });
                }
            }
        }

        // W009: Leading or trailing whitespace in options
        foreach (var option in group.Options)
        {
            var text = GetOptionText(option);
            // Only the space character is tested; tabs and newlines at the edges pass. The text is
            // rebuilt here rather than read from optionTexts.
            if (text.Length > 0 && (text[0] == ' ' || text[text.Length - 1] == ' '))
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W009",
                    Message = "Option has leading or trailing whitespace",
                    Severity = DiagnosticSeverity.Warning,
                    Position = option.Position,
                    Line = option.Line,
                    Column = option.Column
                });
            }
        }

        // W012: Mixed article usage (a/an) (only when 2+ options)
        if (optionTexts.Count >= 2)
        {
            // Each pattern needs whitespace after the article, so "apple" matches neither and
            // counts as "other".
            bool hasA = optionTexts.Any(t => Regex.IsMatch(t, @"^a\s", RegexOptions.IgnoreCase));
            bool hasAn = optionTexts.Any(t => Regex.IsMatch(t, @"^an\s", RegexOptions.IgnoreCase));
            // "{a cat|the dog}" gives W012. "{a cat|an owl}" does not, because both options begin
            // with an article and none differs.
            bool hasOther = optionTexts.Any(t => t.Length > 0 && !Regex.IsMatch(t, @"^a(n)?\s", RegexOptions.IgnoreCase));
            
            if ((hasA || hasAn) && hasOther)
            {
                diagnostics.Add(new Diagnostic
                {
                    Code = "W012",
                    Message = "Options differ in article usage (a/an) — may cause grammar issues",
                    Severity = DiagnosticSeverity.Warning,
                    Position = group.Position,
                    Line = group.Line,
                    Column = group.Column
                });
            }
        }

        // Recursively validate child nodes
        foreach (var option in group.Options)
        {
            // Nodes inside options are validated one level deeper than this group.
            foreach (var child in option.Children)
                ValidateNode(child, diagnostics, depth + 1);
        }
    }

    private void ValidateConditional(ConditionalNode conditional, List<Diagnostic> diagnostics, int depth)
    {
        // E010: Invalid conditional structure
        if (string.IsNullOrWhiteSpace(conditional.Variable) || string.IsNullOrWhiteSpace(conditional.Value))
        {
            diagnostics.Add(new Diagnostic
            {
                Code = "E010",
                Message = "Invalid conditional: missing variable name or value",
                Severity = DiagnosticSeverity.Error,
                Position = conditional.Position,
                Line = conditional.Line,
                Column = conditional.Column
            });
        }

        // W011: Undefined variable in conditional
        if (_knownVariables.Count > 0 && 
            !string.IsNullOrWhiteSpace(conditional.Variable) && 
            !_knownVariables.Contains(conditional.Variable))
        {
            diagnostics.Add(new Diagnostic
            {
                Code = "W011",
                Message = $"Undefined variable in conditional: {conditional.Variable}",
                Severity = DiagnosticSeverity.Warning,
                Position = conditional.Position,
                Line = conditional.Line,
                Column = conditional.Column
            });
        }

        // Recursively validate options
        foreach (var child in conditional.TrueOption.Children)
            ValidateNode(child, diagnostics, depth + 1);
        // Both branches are validated one level deeper, so conditionals count toward the E011/W005
        // depth.
        foreach (var child in conditional.FalseOption.Children)
            ValidateNode(child, diagnostics, depth + 1);
    }

    private void ValidateVariable(VariableNode variable, List<Diagnostic> diagnostics)
    {
        // E005: Empty variable name
        if (string.IsNullOrWhiteSpace(variable.Name))
        {
            // E005 and E008 exclude each other. W011 below is independent and can fire together
            // with E008.
            diagnostics.Add(new Diagnostic
            {
                Code = "E005",
                Message = "Empty variable name",
                Severity = DiagnosticSeverity.Error,
                Position = variable.Position,
                Line = variable.Line,
                Column = variable.Column
            });
        }
        else if (!Regex.IsMatch(variable.Name, @"^[a-zA-Z_][a-zA-Z0-9_]*$"))
        {
            // E008: Invalid variable name characters
            diagnostics.Add(new Diagnostic
            {
                Code = "E008",
                Message = $"Invalid variable name: \"{Truncate(variable.Name, 20)}\"",
                Severity = DiagnosticSeverity.Error,
                Position = variable.Position,
                Line = variable.Line,
                Column = variable.Column
            });
        }

        // W011: Undefined variable
        if (_knownVariables.Count > 0 && 
            !string.IsNullOrWhiteSpace(variable.Name) && 
            !_knownVariables.Contains(variable.Name))
        {
            // Because the lookup is case-insensitive, "%Name%" matches a known variable "name".
            diagnostics.Add(new Diagnostic
            {
                Code = "W011",
                Message = $"Undefined variable: %{variable.Name}%",
                Severity = DiagnosticSeverity.Warning,
                Position = variable.Position,
                Line = variable.Line,
                Column = variable.Column
            });
        }
    }

    private static string GetOptionText(OptionNode option)
    {
        // Options are compared only by their children. A weighted option's weight is not part of
        // its text, so two options differing only in weight count as duplicates for W002.
        return string.Join("", option.Children.Select(NodeText));
    }

    /// <summary>
    /// Rebuilds approximate source text. Escapes are not restored and unknown node types render as
    /// empty. The doubled braces in the interpolated string produce single literal braces, so a
    /// conditional renders as {if:var=value&gt;true|false}.
    /// </summary>
    private static string NodeText(SpintaxNode node) => node switch
    {
        TextNode t => t.Text,
        VariableNode v => $"%{v.Name}%",
        SpinGroupNode g => "{" + string.Join("|", g.Options.Select(GetOptionText)) + "}",
        ConditionalNode c => $"{{if:{c.Variable}={c.Value}>{GetOptionText(c.TrueOption)}|{GetOptionText(c.FalseOption)}}}",
        _ => string.Empty
    };

    private static string Truncate(string text, int maxLength)
    {
        // The "..." suffix makes the result up to maxLength + 3 characters long; a 40-character
        // option shown at 30 comes out as 33.
        if (text.Length > maxLength)
            return text.Substring(0, maxLength) + "...";
        return text;
    }

    /// <summary>
    /// Counts every unescaped brace, even a stray one at the top level, and every character inside
    /// a group. Escaped pairs are skipped entirely and never counted, even inside a group.
    /// </summary>
    private static int CountSpintaxChars(string text)
    {
        int count = 0;
        int groupDepth = 0;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (c == '\\' && i + 1 < text.Length)
            {
                i++; // skip
                continue;
            }

            if (c == '{')
            {
                groupDepth++;
                count++;
            }
            else if (c == '}')
            {
                // The depth floors at 0, so a stray '}' is counted without making later top-level
                // text look as if it were inside a group.
                if (groupDepth > 0) groupDepth--;
                count++;
            }
            else if (c == '|' && groupDepth > 0)
            {
                count++; 
            }
            else if (groupDepth > 0)
            {
                count++;
            }
        }

        return count;
    }

    // I006: Get max nesting depth
    private static int GetMaxNestingDepth(SpintaxNode node, int currentDepth)
    {
        switch (node)
        {
            case DocumentNode doc:
                // An empty document reports 0.
                return doc.Children.Count > 0 ? doc.Children.Max(c => GetMaxNestingDepth(c, currentDepth)) : currentDepth;

            case SpinGroupNode group:
                // Worked example: for "{a|{b|c}}", the outer group evaluates its children at 1,
                // the text 'a' returns 1, and the inner group's children return 2, so the result
                // is 2. By contrast, ValidateNode passes depth 0 to a top-level group.
                return group.Options.Count > 0 
                    ? group.Options.Max(o => o.Children.Count > 0 
                        ? o.Children.Max(c => GetMaxNestingDepth(c, currentDepth + 1))
                        : currentDepth + 1
                      )
                    : currentDepth + 1;

            case ConditionalNode cond:
                // Empty branches still count as one level, the same as an empty group option.
                int trueDepth = cond.TrueOption.Children.Count > 0 
                    ? cond.TrueOption.Children.Max(c => GetMaxNestingDepth(c, currentDepth + 1))
                    : currentDepth + 1;
                int falseDepth = cond.FalseOption.Children.Count > 0 
                    ? cond.FalseOption.Children.Max(c => GetMaxNestingDepth(c, currentDepth + 1))
                    : currentDepth + 1;
                return Math.Max(trueDepth, falseDepth);

            default:
                // Text and variable nodes end a path at the depth they are reached.
                return currentDepth;
        }
    }

    // I007: Collect variable names
    private static void CollectVariables(SpintaxNode node, List<string> variables)
    {
        switch (node)
        {
            case DocumentNode doc:
                foreach (var child in doc.Children)
                    CollectVariables(child, variables);
                break;

            case SpinGroupNode group:
                foreach (var option in group.Options)
                {
                    foreach (var child in option.Children)
                        CollectVariables(child, variables);
                }
                break;

            case ConditionalNode cond:
                // The condition's variable is recorded before the names used in its branches.
                variables.Add(cond.Variable);
                foreach (var child in cond.TrueOption.Children)
                    CollectVariables(child, variables);
                foreach (var child in cond.FalseOption.Children)
                    CollectVariables(child, variables);
                break;

            case VariableNode varNode:
                // Duplicates are kept here and collapsed later by the case-insensitive Distinct in
                // GetInfoDiagnostics.
                variables.Add(varNode.Name);
                break;
        }
    }

    // I005: Find simplifiable nested groups
    private static void FindSimplifiableGroups(SpintaxNode node, List<Diagnostic> diagnostics)
    {
        switch (node)
        {
            case DocumentNode doc:
                foreach (var child in doc.Children)
                    FindSimplifiableGroups(child, diagnostics);
                break;

            case SpinGroupNode group:
                // Check if this group's option contains only one child which is also a spin group
                if (group.Options.Count == 1 && group.Options[0].Children.Count == 1 && 
                    group.Options[0].Children[0] is SpinGroupNode)
                {
                    // "{{a|b}}" is flagged because its only option holds only a group. The
                    // recursion flags each wrapping level, so "{{{a|b}}}" gives two I005 entries.
                    // These groups also draw W001 in Validate.
                    diagnostics.Add(new Diagnostic
                    {
                        Code = "I005",
                        Message = "Spin group wraps a single nested group — could be flattened",
                        Severity = DiagnosticSeverity.Info,
                        Position = group.Position,
                        Line = group.Line,
                        Column = group.Column
                    });
                }

                // Recursively check children
                foreach (var option in group.Options)
                {
                    foreach (var child in option.Children)
                        FindSimplifiableGroups(child, diagnostics);
                }
                break;

            case ConditionalNode cond:
                // Both branches are searched, since a wrapping group inside a conditional branch
                // still qualifies.
                foreach (var child in cond.TrueOption.Children)
                    FindSimplifiableGroups(child, diagnostics);
                foreach (var child in cond.FalseOption.Children)
                    FindSimplifiableGroups(child, diagnostics);
                break;
        }
    }
}
