/*
 * Finds repeated text between two documents, or inside one, by mapping every fixed-length window
 * of normalized text to its start positions and then extending each hit character by character.
 * Compare walks A greedily, keeping the longest extension at each A position and jumping past it,
 * while SelfCompare tries every pair of positions that share a window. Both hand their segments to
 * MergeAIntervals, which fuses overlapping or touching A ranges, and then derive the count,
 * duplicate characters and rate from the merged list.
 */
namespace WordDupCheck;

public static class DuplicationEngine
{
    /// <summary>
    /// 两篇文章的查重：
    /// - 以最小匹配长度为窗口，为 B 文章建立窗口位置表。
    /// - 在 A 文章中查找相同窗口，并向后延伸求出最长的相同片段。
    /// - 返回 A 文件中被判定为重复的片段集合 + 重复率。
    /// </summary>
    public static CompareResult Compare(DocumentText a, DocumentText b, CompareOptions options)
    {
        // The window is never shorter than 2; a MinMatchLength of 0 or 1 becomes 2.
        int minLen = Math.Max(2, options.MinMatchLength);
        var aText = a.NormalizedText;
        var bText = b.NormalizedText;

        var result = new CompareResult
        {
            AFile = a.FileName,
            BFile = b.FileName,
            ALength = aText.Length,
            BLength = bText.Length
        };

        // When either text is shorter than one window, the result carries only file names and
        // lengths and no segments.
        if (aText.Length < minLen || bText.Length < minLen)
            return result;

        var windowPositions = new Dictionary<string, List<int>>();

        // 为 B 文章建立窗口位置表
        for (int i = 0; i <= bText.Length - minLen; i++)
        {
            var window = bText.Substring(i, minLen);
            if (!windowPositions.TryGetValue(window, out var positions))
            {
                positions = [];
                windowPositions[window] = positions;
            }
            positions.Add(i);
        }

        var segments = new List<DuplicateSegment>();
        var aIdx = 0;
        while (aIdx <= aText.Length - minLen)
        {
            var window = aText.Substring(aIdx, minLen);
            if (!windowPositions.TryGetValue(window, out var positions))
            {
                aIdx++;
                continue;
            }

            DuplicateSegment? best = null;
            // Extension starts from the window's first character, so every listed position yields
            // at least minLen; only a strictly longer run replaces best, so ties keep the earliest
            // B position.
            foreach (var bIdx in positions)
            {
                int len = 0;
                while (aIdx + len < aText.Length
                    && bIdx + len < bText.Length
                    && aText[aIdx + len] == bText[bIdx + len])
                {
                    len++;
                }
                if (len >= minLen && (best == null || len > best.Length))
                {
                    best = new DuplicateSegment
                    {
                        AStart = aIdx,
                        BStart = bIdx,
                        Length = len,
                        Text = aText.Substring(aIdx, len)
                    };
                }
            }

            if (best != null)
            {
                segments.Add(best);
                // Jumping past the whole match means A positions inside it are never searched
                // again; a 12-character match at aIdx 5 resumes at 17.
                aIdx += best.Length;
            }
            else
            {
                aIdx++;
            }
        }

        result.Segments = MergeAIntervals(segments);
        result.SegmentCount = result.Segments.Count;
        result.DuplicateChars = result.Segments.Sum(s => s.Length);
        // Only A-side characters are counted, so they are doubled over both lengths; 50 duplicate
        // characters with lengths 200 and 300 give 100 / 500 = 0.2.
        result.DuplicateRate = result.ALength + result.BLength == 0
            ? 0
            : (double)result.DuplicateChars * 2 / (result.ALength + result.BLength);
        return result;
    }

    public static CompareResult SelfCompare(DocumentText doc, CompareOptions options)
    {
        int minLen = Math.Max(2, options.MinMatchLength);
        var text = doc.NormalizedText;
        var result = new CompareResult
        {
            AFile = doc.FileName,
            BFile = "文档内部自查",
            ALength = text.Length,
            BLength = text.Length
        };

        // The text must hold at least two windows before any pair of distant positions can exist.
        if (text.Length < minLen * 2)
            return result;

        var windowPositions = new Dictionary<string, List<int>>();
        for (int i = 0; i <= text.Length - minLen; i++)
        {
            var window = text.Substring(i, minLen);
            if (!windowPositions.TryGetValue(window, out var positions))
            {
                positions = [];
                windowPositions[window] = positions;
            }
            positions.Add(i);
        }

        var segments = new List<DuplicateSegment>();
        // Only windows seen at two or more positions can form a pair.
        foreach (var kv in windowPositions.Where(p => p.Value.Count > 1))
        {
            var positions = kv.Value;
            for (int i = 0; i < positions.Count; i++)
            {
                for (int j = i + 1; j < positions.Count; j++)
                {
                    var aStart = positions[i];
                    var bStart = positions[j];
                    // Positions closer than one window are skipped, so in "aaaa" with minLen 2 the
                    // pair 0 and 1 is not compared.
                    if (Math.Abs(aStart - bStart) < minLen) continue;

                    int len = 0;
                    while (aStart + len < text.Length
                        && bStart + len < text.Length
                        && text[aStart + len] == text[bStart + len])
                    {
                        len++;
                    }

                    if (len >= minLen)
                    {
                        segments.Add(new DuplicateSegment
                        {
                            AStart = aStart,
                            BStart = bStart,
                            Length = len,
                            Text = text.Substring(aStart, len)
                        });
                    }
                }
            }
        }

        result.Segments = MergeAIntervals(segments);
        result.SegmentCount = result.Segments.Count;
        result.DuplicateChars = result.Segments.Sum(s => s.Length);
        // Here the rate is over the single document's length, counting the earlier copy's A range
        // of each pair.
        result.DuplicateRate = result.ALength == 0
            ? 0
            : (double)result.DuplicateChars / result.ALength;
        return result;
    }

    /// <summary>
    /// 按 A 侧起始位置排序，把相邻或重叠的片段合并为互不重叠的片段。
    /// </summary>
    private static List<DuplicateSegment> MergeAIntervals(List<DuplicateSegment> segments)
    {
        if (segments.Count == 0) return [];

        // At equal starts the longest segment comes first, so it becomes the base that later ones
        // extend.
        var sorted = segments.OrderBy(s => s.AStart).ThenByDescending(s => s.Length).ToList();
        var result = new List<DuplicateSegment>();
        foreach (var s in sorted)
        {
            if (result.Count == 0)
            {
                result.Add(s);
                continue;
            }

            // prev is the object held in the list, so changing it extends the last merged segment
            // in place.
            var prev = result[^1];
            var prevEnd = prev.AStart + prev.Length;
            var sEnd = s.AStart + s.Length;

            // 不相接时才新增片段；相接/重叠时延长前一片段
            if (s.AStart <= prevEnd)
            {
                // A segment lying wholly inside prev is dropped.
                if (sEnd > prevEnd)
                {
                    prev.Length = sEnd - prev.AStart;
                    // prev's text is cut at its old end and s's text is appended from that offset;
                    // prev at 0 length 5 and s at 3 length 6 give tailStart 2 and 5 + 4 = 9
                    // characters.
                    var prevText = prev.Text.Length > prevEnd - prev.AStart ? prev.Text[..(prevEnd - prev.AStart)] : prev.Text;
                    var tailStart = prevEnd - s.AStart;
                    prev.Text = tailStart < s.Text.Length ? prevText + s.Text[tailStart..] : prevText;
                }
            }
            else
            {
                result.Add(s);
            }
        }

        return result;
    }
}
