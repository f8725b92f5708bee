/*
 * Writes a copy of a .docx next to the original and yellow-highlights the characters that make up
 * duplicate passages. HighlightFile rebuilds the document's text the same way DocxTextReader does,
 * recording for each character the Text element and offset it came from. NormalizeWithMap
 * normalizes that text while keeping a map back to raw positions. The duplicate strings are
 * searched in the normalized text, so they must already be normalized. Marked normalized
 * characters are traced back through map and owners to flags per Text element, and SplitRun then
 * splits each affected run into highlighted and plain pieces.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WordDupCheck;

public static class DocxHighlighter
{
    /// <summary>在“_查重高亮版.docx”副本中，只高亮规范化后组成重复片段的字符。</summary>
    public static string HighlightFile(string filePath, IEnumerable<string> duplicateTexts, CompareOptions options, Action<string>? log = null)
    {
        // Same folder and base name plus a suffix. An existing copy is overwritten.
        string output = Path.Combine(Path.GetDirectoryName(filePath) ?? "", Path.GetFileNameWithoutExtension(filePath) + "_查重高亮版.docx");
        File.Copy(filePath, output, true);

        // Counts contiguous marked stretches in the normalized text, so overlapping or touching
        // duplicates count as one place.
        int places = 0;
        using (var doc = WordprocessingDocument.Open(output, true))
        {
            var body = doc.MainDocumentPart?.Document?.Body;
            // The same paragraph list DocxTextReader uses, so character positions line up with the
            // text that was compared.
            var paragraphs = DocxTextReader.ParagraphTexts(body);

            // 与 DocxTextReader 相同的原文：段落之间用换行分隔；记下每个字符来自哪个文字元素。
            var raw = new System.Text.StringBuilder();
            // Indexed like raw. The entry for each paragraph-separating newline is null, so a
            // match spanning paragraphs highlights only real characters.
            var owners = new List<(Text Text, int Offset)?>();
            for (int p = 0; p < paragraphs.Count; p++)
            {
                if (p > 0)
                {
                    raw.Append('\n');
                    owners.Add(null);
                }
                foreach (var t in paragraphs[p])
                {
                    for (int i = 0; i < t.Text.Length; i++) owners.Add((t, i));
                    raw.Append(t.Text);
                }
            }

            var (normalized, map) = NormalizeWithMap(raw.ToString(), options);
            var marked = new bool[normalized.Length];
            // Empty strings are skipped because IndexOf would match them at every position.
            // Distinct avoids repeating the same search.
            foreach (var dup in duplicateTexts.Where(d => !string.IsNullOrEmpty(d)).Distinct())
            {
                // Stepping by at + 1 finds overlapping occurrences: "aa" in "aaa" matches at 0 and
                // at 1.
                for (int at = normalized.IndexOf(dup, StringComparison.Ordinal); at >= 0; at = normalized.IndexOf(dup, at + 1, StringComparison.Ordinal))
                {
                    for (int k = at; k < at + dup.Length; k++) marked[k] = true;
                }
            }

            var marks = new Dictionary<Text, bool[]>();
            for (int k = 0; k < marked.Length; k++)
            {
                if (!marked[k]) continue;
                if (k == 0 || !marked[k - 1]) places++;
                // map gives the raw index, and owners turns it into the Text element and the
                // offset inside it.
                var owner = owners[map[k]];
                if (owner == null) continue;
                if (!marks.TryGetValue(owner.Value.Text, out var flags))
                {
                    flags = new bool[owner.Value.Text.Text.Length];
                    marks[owner.Value.Text] = flags;
                }
                flags[owner.Value.Offset] = true;
            }

            // Only Text elements whose parent is a Run are highlighted. ToList is taken first
            // because SplitRun removes runs, and Distinct splits a run once even when several of
            // its Text elements are marked.
            foreach (var run in marks.Keys.Select(t => t.Parent).OfType<Run>().Distinct().ToList())
            {
                SplitRun(run, marks);
            }
            doc.MainDocumentPart?.Document?.Save();
        }

        log?.Invoke($"{Path.GetFileName(filePath)} 已生成高亮副本，标记重复 {places} 处：{Path.GetFileName(output)}");
        return output;
    }

    /// <summary>按 TextNormalizer 的规则规范化，并记下每个规范化字符在原文中的位置。</summary>
    private static (string Text, List<int> Map) NormalizeWithMap(string raw, CompareOptions options)
    {
        var chars = raw.ToList();
        var positions = Enumerable.Range(0, raw.Length).ToList();
        foreach (var word in options.WhiteList.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()))
        {
            // Rebuilt per word because earlier removals shift the text. Matches within one word
            // are non-overlapping because the search resumes after each match.
            var current = new string(chars.ToArray());
            var starts = new List<int>();
            for (int at = current.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = current.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
            {
                starts.Add(at);
            }
            // Removing from the last match backwards keeps the earlier start indexes valid.
            for (int s = starts.Count - 1; s >= 0; s--)
            {
                chars.RemoveRange(starts[s], word.Length);
                positions.RemoveRange(starts[s], word.Length);
            }
        }

        // Copies only the four flags and not WhiteList, so whitelist words are not removed again
        // per character.
        var charOptions = new CompareOptions
        {
            IgnoreCase = options.IgnoreCase,
            IgnorePunctuation = options.IgnorePunctuation,
            IgnoreWhitespace = options.IgnoreWhitespace,
            IgnoreNumbers = options.IgnoreNumbers
        };
        var sb = new System.Text.StringBuilder();
        var map = new List<int>();
        for (int i = 0; i < chars.Count; i++)
        {
            string piece = char.IsWhiteSpace(chars[i])
                ? (options.IgnoreWhitespace ? "" : chars[i].ToString())
                : TextNormalizer.Normalize(chars[i].ToString(), charOptions);
            // Characters that normalize to nothing are dropped and get no map entry.
            if (piece.Length == 0) continue;
            sb.Append(piece);
            map.Add(positions[i]);
        }
        return (sb.ToString(), map);
    }

    /// <summary>把含标记字符的文字拆成多个 run，只给标记部分加黄色高亮，其余格式不变。</summary>
    private static void SplitRun(Run run, Dictionary<Text, bool[]> marks)
    {
        var pieces = new List<Run>();
        Run? current = null;
        bool currentMarked = false;
        foreach (var child in run.ChildElements.Where(c => c is not RunProperties))
        {
            if (child is Text text && marks.TryGetValue(text, out var flags))
            {
                for (int start = 0; start < flags.Length;)
                {
                    int end = start;
                    while (end < flags.Length && flags[end] == flags[start]) end++;
                    // A segment continues the current piece when its state matches, even across
                    // separate Text elements.
                    if (current == null || currentMarked != flags[start])
                    {
                        current = NewRun(run, flags[start]);
                        currentMarked = flags[start];
                        pieces.Add(current);
                    }
                    // Preserve keeps leading and trailing spaces of split pieces that would
                    // otherwise be trimmed.
                    current.Append(new Text(text.Text.Substring(start, end - start)) { Space = SpaceProcessingModeValues.Preserve });
                    start = end;
                }
            }
            else
            {
                if (current == null || currentMarked)
                {
                    current = NewRun(run, false);
                    currentMarked = false;
                    pieces.Add(current);
                }
                current.Append(child.CloneNode(true));
            }
        }

        foreach (var piece in pieces) run.InsertBeforeSelf(piece);
        run.Remove();
    }

    private static Run NewRun(Run source, bool highlighted)
    {
        var run = new Run();
        // Every piece gets a copy of the source formatting. Highlighted pieces have any existing
        // highlight replaced with yellow.
        var props = (RunProperties?)source.RunProperties?.CloneNode(true);
        if (highlighted)
        {
            props ??= new RunProperties();
            props.Highlight = new Highlight { Val = HighlightColorValues.Yellow };
        }
        if (props != null) run.Append(props);
        return run;
    }
}
