/*
 * Writes comparison results as HTML files: a styled report with a summary, a per-pair table and
 * per-pair segment tables, and a table-only file with a per-pair summary and a flat list of every
 * segment. Both methods share the same helpers for highlight-file lookup, truncating long text and
 * HTML encoding. Both write UTF-8 with a byte order mark and replace any existing file.
 */
using System.Net;
using System.Text;

namespace WordDupCheck;

public static class ReportDocumentExporter
{
    /// <summary>
    /// highlightFiles is looked up by each result's A or B file name, and the value found is
    /// printed in the highlight-copy column.
    /// </summary>
    public static void ExportWordReport(IEnumerable<CompareResult> results, string filePath, IReadOnlyDictionary<string, string>? highlightFiles = null)
    {
        // The sequence is materialized once because the summary aggregates and two loops each walk
        // it.
        var list = results.ToList();
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        sb.AppendLine("<title>标客查重系统报告</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Microsoft YaHei',SimSun,Arial;font-size:12pt;line-height:1.65;color:#222;}");
        sb.AppendLine("h1{text-align:center;font-size:22pt;margin:20px 0;}");
        sb.AppendLine("h2{font-size:16pt;border-bottom:1px solid #999;padding-bottom:6px;margin-top:24px;}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:12px 0;}");
        sb.AppendLine("th,td{border:1px solid #777;padding:6px 8px;vertical-align:top;}");
        sb.AppendLine("th{background:#f2f2f2;font-weight:bold;text-align:center;}");
        sb.AppendLine(".summary td{font-weight:bold;}");
        sb.AppendLine(".rate{font-weight:bold;color:#b00000;}");
        sb.AppendLine(".small{font-size:10pt;color:#666;}");
        sb.AppendLine(".snippet{background:#fff8cc;padding:4px;}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine("<h1>标客查重系统报告</h1>");
        sb.AppendLine("<p class='small'>生成时间：" + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "</p>");

        int count = list.Count;
        // Duplicates are summed per pair, so a file compared in several pairs adds its duplicates
        // once for each pair.
        int totalChars = list.Sum(r => r.DuplicateChars);
        // Max and Average throw on an empty sequence, so an empty list reports 0 for both; with
        // rates 0.1 and 0.3, the cells read 30.00% and 20.00% under P2 formatting, with symbols
        // following the current culture.
        double maxRate = list.Count == 0 ? 0 : list.Max(r => r.DuplicateRate);
        double avgRate = list.Count == 0 ? 0 : list.Average(r => r.DuplicateRate);

        sb.AppendLine("<h2>一、汇总结果</h2>");
        sb.AppendLine("<table class='summary'>");
        sb.AppendLine("<tr><th>比对数量</th><th>总重复字数</th><th>最高重复率</th><th>平均重复率</th></tr>");
        sb.AppendLine($"<tr><td>{count}</td><td>{totalChars}</td><td class='rate'>{Html(maxRate.ToString("P2"))}</td><td>{Html(avgRate.ToString("P2"))}</td></tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>二、比对明细</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>序号</th><th>A文档</th><th>B文档</th><th>A字数</th><th>B字数</th><th>重复字数</th><th>重复率</th><th>片段数</th><th>高亮副本</th></tr>");

        // The 1-based pair number is reset for section three so that its headings line up with the
        // detail rows.
        int i = 1;
        foreach (var r in list)
        {
            string highlightName = FindHighlightFile(r, highlightFiles);
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{i}</td>");
            sb.AppendLine($"<td>{Html(r.AFile)}</td>");
            sb.AppendLine($"<td>{Html(r.BFile)}</td>");
            sb.AppendLine($"<td>{r.ALength}</td>");
            sb.AppendLine($"<td>{r.BLength}</td>");
            sb.AppendLine($"<td>{r.DuplicateChars}</td>");
            sb.AppendLine($"<td class='rate'>{Html(r.DuplicateRate.ToString("P2"))}</td>");
            sb.AppendLine($"<td>{r.SegmentCount}</td>");
            sb.AppendLine($"<td>{Html(highlightName)}</td>");
            sb.AppendLine("</tr>");
            i++;
        }

        sb.AppendLine("</table>");

        sb.AppendLine("<h2>三、重复片段详情</h2>");
        i = 1;
        foreach (var r in list)
        {
            sb.AppendLine($"<h3>{i}. {Html(r.AFile)} vs {Html(r.BFile)}</h3>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>序号</th><th>A位置</th><th>B位置</th><th>字数</th><th>重复内容</th></tr>");
            for (int j = 0; j < r.Segments.Count; j++)
            {
                var seg = r.Segments[j];
                sb.AppendLine("<tr>");
                sb.AppendLine($"<td>{j + 1}</td>");
                sb.AppendLine($"<td>{seg.AStart}</td>");
                sb.AppendLine($"<td>{seg.BStart}</td>");
                sb.AppendLine($"<td>{seg.Length}</td>");
                // Segments longer than 800 characters are cut and marked with "...".
                sb.AppendLine($"<td class='snippet'>{Html(TrimLong(seg.Text, 800))}</td>");
                sb.AppendLine("</tr>");
            }
            // A pair with no segments still gets a table, with one row that spans all five
            // columns.
            if (r.Segments.Count == 0)
            {
                sb.AppendLine("<tr><td colspan='5'>未发现明显重复片段。</td></tr>");
            }
            sb.AppendLine("</table>");
            i++;
        }

        sb.AppendLine("<p class='small'>说明：本报告由标客查重系统 V2.6.1 自动生成。重复率公式：重复字数 × 2 ÷（A文档字数 + B文档字数）。</p>");
        sb.AppendLine("</body></html>");

        // The true argument makes the encoding emit a byte order mark.
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// The first table has one row per pair, with the first segment as a sample; the second table
    /// repeats the pair number on each of that pair's segment rows.
    /// </summary>
    public static void ExportExcelReport(IEnumerable<CompareResult> results, string filePath, IReadOnlyDictionary<string, string>? highlightFiles = null)
    {
        var list = results.ToList();
        var sb = new StringBuilder();
        sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body>");
        sb.AppendLine("<table border='1'>");
        sb.AppendLine("<tr>");
        foreach (var h in new[] { "序号", "A文档", "B文档", "A字数", "B字数", "重复字数", "重复率", "片段数", "高亮副本", "重复内容示例" })
        {
            sb.AppendLine("<th>" + Html(h) + "</th>");
        }
        sb.AppendLine("</tr>");

        int i = 1;
        foreach (var r in list)
        {
            // Only the first segment is sampled, cut to 300 characters.
            string sample = r.Segments.Count == 0 ? "" : TrimLong(r.Segments[0].Text, 300);
            string highlightName = FindHighlightFile(r, highlightFiles);
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{i}</td>");
            sb.AppendLine($"<td>{Html(r.AFile)}</td>");
            sb.AppendLine($"<td>{Html(r.BFile)}</td>");
            sb.AppendLine($"<td>{r.ALength}</td>");
            sb.AppendLine($"<td>{r.BLength}</td>");
            sb.AppendLine($"<td>{r.DuplicateChars}</td>");
            sb.AppendLine($"<td>{Html(r.DuplicateRate.ToString("P2"))}</td>");
            sb.AppendLine($"<td>{r.SegmentCount}</td>");
            sb.AppendLine($"<td>{Html(highlightName)}</td>");
            sb.AppendLine($"<td>{Html(sample)}</td>");
            sb.AppendLine("</tr>");
            i++;
        }

        sb.AppendLine("</table>");
        sb.AppendLine("<br><table border='1'>");
        sb.AppendLine("<tr><th>比对序号</th><th>片段序号</th><th>A文档</th><th>B文档</th><th>A位置</th><th>B位置</th><th>字数</th><th>重复内容</th></tr>");

        // i advances for every pair, including pairs with no segments, so pair numbers match the
        // first table even when some pairs add no rows.
        i = 1;
        foreach (var r in list)
        {
            for (int j = 0; j < r.Segments.Count; j++)
            {
                var seg = r.Segments[j];
                sb.AppendLine("<tr>");
                sb.AppendLine($"<td>{i}</td>");
                sb.AppendLine($"<td>{j + 1}</td>");
                sb.AppendLine($"<td>{Html(r.AFile)}</td>");
                sb.AppendLine($"<td>{Html(r.BFile)}</td>");
                sb.AppendLine($"<td>{seg.AStart}</td>");
                sb.AppendLine($"<td>{seg.BStart}</td>");
                sb.AppendLine($"<td>{seg.Length}</td>");
                sb.AppendLine($"<td>{Html(TrimLong(seg.Text, 1000))}</td>");
                sb.AppendLine("</tr>");
            }
            i++;
        }

        sb.AppendLine("</table>");
        sb.AppendLine("</body></html>");

        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    private static string FindHighlightFile(CompareResult r, IReadOnlyDictionary<string, string>? highlightFiles)
    {
        // A missing or empty map gives an empty cell; otherwise the A file wins when both names
        // have entries.
        if (highlightFiles == null || highlightFiles.Count == 0) return "";
        if (highlightFiles.TryGetValue(r.AFile, out var highlightFile)) return highlightFile;
        if (highlightFiles.TryGetValue(r.BFile, out highlightFile)) return highlightFile;
        return "";
    }

    private static string TrimLong(string text, int maxLen)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Example: a 1000-character text with maxLen 800 returns its first 800 characters plus
        // "...", 803 characters in all.
        return text.Length <= maxLen ? text : text.Substring(0, maxLen) + "...";
    }

    private static string Html(string value)
    {
        // Encoding runs first so the inserted <br> tags are not escaped, and \r\n is replaced
        // before \n so a Windows line break yields one <br>; null becomes an empty string.
        return WebUtility.HtmlEncode(value ?? "").Replace("\r\n", "<br>").Replace("\n", "<br>");
    }
}
