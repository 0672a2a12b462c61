/*
 * Builds fold regions for spintax brace groups from the whole document text and hands them to
 * AvalonEdit's FoldingManager. Braces are paired using a stack of opening offsets, and
 * backslash-escaped characters are skipped. Each pair spanning more than 20 characters becomes a
 * fold labelled with its count of top-level options.
 */
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace TorreTix.Editor.Spintax;

public class SpintaxFoldingStrategy
{
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        var newFoldings = CreateFoldings(document);
        // Passing -1 as the first error offset tells the manager there is no parse error position.
        manager.UpdateFoldings(newFoldings, -1);
    }

    private static IEnumerable<NewFolding> CreateFoldings(TextDocument document)
    {
        var text = document.Text;
        var stack = new Stack<int>();
        var foldings = new List<NewFolding>();

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length) { i++; continue; }

            if (c == '{')
            {
                stack.Push(i);
            }
            else if (c == '}' && stack.Count > 0)
            {
                int start = stack.Pop();
                int end = i + 1;
                // The span includes both braces: "{a|b}" has 5 characters and is not folded, since
                // at least 21 are needed.
                if (end - start > 20)
                {
                    int optionCount = CountOptions(text, start, end);
                    foldings.Add(new NewFolding(start, end)
                    {
                        Name = $"[x{optionCount} options]"
                    });
                }
            }
        }

        // Inner groups close first, so they are added before outer ones; this sort puts the folds
        // into start-offset order for the manager.
        foldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return foldings;
    }

    private static int CountOptions(string text, int start, int end)
    {
        // Counts each '|' at nesting depth 0 between the braces, plus one: "{a|{b|c}|d}" gives 3.
        int count = 1;
        int depth = 0;
        for (int i = start + 1; i < end - 1; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < end - 1) { i++; continue; }
            if (c == '{') depth++;
            else if (c == '}') depth--;
            else if (c == '|' && depth == 0) count++;
        }
        return count;
    }
}
