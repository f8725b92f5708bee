/*
 * Builds HTML reports from comparison results and writes each one to disk in a single call.
 * ExportImageWordReport covers image duplicates only. ExportCombinedWordReport merges text
 * comparison pairs, their highlight copies, image duplicates and marked copies into one page. Both
 * methods start with AppendHtmlHead, append their sections to one StringBuilder in a fixed order,
 * and close the body and html tags themselves. Each string value taken from the results goes
 * through Html, so characters such as < in file names or nearby text appear as text rather than
 * markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WordDupCheck
{
    public static class ImageCompareReportExporter
    {
        /// <summary>
        /// Writes an image-only report to filePath, replacing any existing file. Its sections are a
        /// summary, an optional list of marked copies, a 13-column detail table, and one location
        /// block per pair.
        /// </summary>
        public static void ExportImageWordReport(
            IEnumerable<DocumentImageDuplicateResult> results,
            string filePath,
            IEnumerable<MarkedDocumentOutput> markedOutputs = null)
        {
            // The results are materialised once because they are enumerated four times: for the
            // counts, for the detail table, and for the location blocks.
            var list = results.ToList();
            // When markedOutputs is null this becomes an empty list, so the marked-copy section
            // below is left out.
            var marks = (markedOutputs ?? new List<MarkedDocumentOutput>()).ToList();
            var sb = new StringBuilder();
            AppendHtmlHead(sb, "图片查重报告");
            sb.AppendLine("<h1>garretor - 图片查重报告</h1>");
            sb.AppendLine($"<p class='small'>生成时间：{Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))}</p>");

            // The buckets are computed independently. Exact counts an ExactScore of 1.0 or more.
            // Similar counts an ExactScore below 1.0 with FinalSimilarity at least 0.90. Weak
            // counts any FinalSimilarity below 0.90. For example, 0.8 and 0.93 is counted as
            // similar, while 0.8 and 0.85 is counted as weak.
            int exact = list.Count(x => x.ExactScore >= 1.0);
            int similar = list.Count(x => x.ExactScore < 1.0 && x.FinalSimilarity >= 0.90);
            int weak = list.Count(x => x.FinalSimilarity < 0.90);
            // Counts distinct full paths ignoring case across both sides, so "C:\a.docx" and
            // "c:\A.DOCX" count once. Files with the same name in different folders count twice.
            int docCount = list.SelectMany(x => new[] { x.ADocument, x.BDocument }).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            sb.AppendLine("<h2>一、汇总信息</h2>");
            sb.AppendLine("<table class='summary'>");
            sb.AppendLine("<tr><th>疑似重复组数</th><th>涉及文档数</th><th>完全相同</th><th>高度相似</th><th>中度/轻度相似</th></tr>");
            sb.AppendLine($"<tr><td>{list.Count}</td><td>{docCount}</td><td>{exact}</td><td>{similar}</td><td>{weak}</td></tr>");
            sb.AppendLine("</table>");

            // This section appears only when at least one marked copy exists; the full output path
            // is shown so the copy can be located.
            if (marks.Count > 0)
            {
                sb.AppendLine("<h2>二、图片标记副本</h2>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>原文档</th><th>标记副本</th><th>标记图片数</th></tr>");
                foreach (var m in marks)
                {
                    sb.AppendLine($"<tr><td>{Html(Path.GetFileName(m.OriginalPath))}</td><td>{Html(m.OutputPath)}</td><td>{m.MarkedImageCount}</td></tr>");
                }
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<h2>三、图片查重明细</h2>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>序号</th><th>A文档</th><th>A图片序号</th><th>A页码/段落定位</th><th>A布局</th><th>A可见性</th><th>B文档</th><th>B图片序号</th><th>B页码/段落定位</th><th>B布局</th><th>B可见性</th><th>图片重复率</th><th>判断</th></tr>");
            // The row number is post-incremented per pair; the same counter is reset further down
            // so the location blocks are numbered to match the table rows.
            int no = 1;
            foreach (var x in list)
            {
                sb.AppendLine("<tr>");
                sb.AppendLine($"<td>{no++}</td>");
                sb.AppendLine($"<td>{Html(Path.GetFileName(x.ADocument))}</td>");
                sb.AppendLine($"<td>{x.AImageIndex}</td>");
                sb.AppendLine($"<td>{Html(x.ALocationDisplay)}</td>");
                sb.AppendLine($"<td>{Html(x.ALayoutType)}</td>");
                sb.AppendLine($"<td>{Html(x.AVisibility)}</td>");
                sb.AppendLine($"<td>{Html(Path.GetFileName(x.BDocument))}</td>");
                sb.AppendLine($"<td>{x.BImageIndex}</td>");
                sb.AppendLine($"<td>{Html(x.BLocationDisplay)}</td>");
                sb.AppendLine($"<td>{Html(x.BLayoutType)}</td>");
                sb.AppendLine($"<td>{Html(x.BVisibility)}</td>");
                // P1 formats the fraction as a percentage with one decimal using the current
                // culture, so 0.9234 shows as 92.3 with a percent sign.
                sb.AppendLine($"<td>{Html(x.FinalSimilarity.ToString("P1"))}</td>");
                sb.AppendLine($"<td>{Html(x.Conclusion)}</td>");
                sb.AppendLine("</tr>");
            }
            // The colspan of 13 matches the header's column count, so the placeholder row spans
            // the whole table when there are no results.
            if (list.Count == 0) sb.AppendLine("<tr><td colspan='13'>暂无图片查重结果。</td></tr>");
            sb.AppendLine("</table>");

            sb.AppendLine("<h2>四、位置与附近文字</h2>");
            no = 1;
            foreach (var x in list)
            {
                sb.AppendLine($"<h3>{no}. {Html(Path.GetFileName(x.ADocument))} ↔ {Html(Path.GetFileName(x.BDocument))}</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>项目</th><th>A文档</th><th>B文档</th></tr>");
                sb.AppendLine($"<tr><td>图片序号</td><td>{x.AImageIndex}</td><td>{x.BImageIndex}</td></tr>");
                sb.AppendLine($"<tr><td>位置定位</td><td>{Html(x.ALocationDisplay)}</td><td>{Html(x.BLocationDisplay)}</td></tr>");
                sb.AppendLine($"<tr><td>布局/可见性</td><td>{Html(x.ALayoutType)} / {Html(x.AVisibility)}</td><td>{Html(x.BLayoutType)} / {Html(x.BVisibility)}</td></tr>");
                sb.AppendLine($"<tr><td>附近文字</td><td>{Html(x.AAnchorText)}</td><td>{Html(x.BAnchorText)}</td></tr>");
                sb.AppendLine($"<tr><td>判断</td><td colspan='2'>{Html(x.Conclusion)} / 相似度 {Html(x.FinalSimilarity.ToString("P1"))}</td></tr>");
                sb.AppendLine("</table>");
                no++;
            }

            sb.AppendLine("<p class='small'>说明：页码优先通过 Microsoft Word COM 获取真实排版页码；若失败，则自动回退到 OpenXml 结构定位。</p>");
            sb.AppendLine("</body></html>");
            // UTF8Encoding(true) writes a byte order mark ahead of the text.
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes the combined report to filePath, replacing any existing file. The text and image
        /// inputs must be non-null; markedOutputs and highlightFiles may be null.
        /// </summary>
        public static void ExportCombinedWordReport(
            IEnumerable<CompareResult> textResults,
            IReadOnlyDictionary<string, string> highlightFiles,
            IEnumerable<DocumentImageDuplicateResult> imageResults,
            IEnumerable<MarkedDocumentOutput> markedOutputs,
            string filePath)
        {
            var textList = textResults.ToList();
            var imageList = imageResults.ToList();
            var markedList = (markedOutputs ?? new List<MarkedDocumentOutput>()).ToList();

            var sb = new StringBuilder();
            AppendHtmlHead(sb, "综合查重总报告");
            sb.AppendLine("<h1>garretor - 综合查重总报告</h1>");
            sb.AppendLine($"<p class='small'>生成时间：{Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))}</p>");

            int totalDup = textList.Sum(x => x.DuplicateChars);
            // Max throws on an empty sequence, so an empty text list reports a maximum rate of 0.
            double maxRate = textList.Count == 0 ? 0 : textList.Max(x => x.DuplicateRate);
            // Only documents that appear in image results are counted here; text comparison files
            // do not contribute.
            int docCount = imageList.SelectMany(x => new[] { x.ADocument, x.BDocument }).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            sb.AppendLine("<h2>一、总体汇总</h2>");
            sb.AppendLine("<table class='summary'>");
            sb.AppendLine("<tr><th>文字比对结果数</th><th>文字总重复字数</th><th>文字最高重复率</th><th>图片疑似重复组数</th><th>涉及图片文档数</th></tr>");
            sb.AppendLine($"<tr><td>{textList.Count}</td><td>{totalDup}</td><td>{Html(maxRate.ToString("P2"))}</td><td>{imageList.Count}</td><td>{docCount}</td></tr>");
            sb.AppendLine("</table>");

            sb.AppendLine("<h2>二、文字查重汇总</h2>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>序号</th><th>A文档</th><th>B文档</th><th>重复字数</th><th>重复率</th><th>片段数</th><th>高亮副本</th></tr>");
            int tNo = 1;
            foreach (var t in textList)
            {
                string highlightPath = "";
                // The highlight path prefers the entry keyed by AFile and falls back to BFile. It
                // stays empty when the dictionary is null or has neither key, and key matching
                // follows the dictionary's own comparer.
                if (highlightFiles != null)
                {
                    if (highlightFiles.TryGetValue(t.AFile, out var aHighlight)) highlightPath = aHighlight;
                    else if (highlightFiles.TryGetValue(t.BFile, out var bHighlight)) highlightPath = bHighlight;
                }
                sb.AppendLine($"<tr><td>{tNo++}</td><td>{Html(t.AFile)}</td><td>{Html(t.BFile)}</td><td>{t.DuplicateChars}</td><td>{Html(t.DuplicateRate.ToString("P2"))}</td><td>{t.SegmentCount}</td><td>{Html(highlightPath)}</td></tr>");
            }
            // Each placeholder colspan equals its table's header count: 7 here, 9 for the image
            // summary and 5 for segment tables.
            if (textList.Count == 0) sb.AppendLine("<tr><td colspan='7'>暂无文字查重结果。</td></tr>");
            sb.AppendLine("</table>");

            sb.AppendLine("<h2>三、图片查重汇总</h2>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>序号</th><th>A文档</th><th>A位置</th><th>A布局/可见性</th><th>B文档</th><th>B位置</th><th>B布局/可见性</th><th>图片重复率</th><th>判断</th></tr>");
            int iNo = 1;
            foreach (var x in imageList)
            {
                sb.AppendLine($"<tr><td>{iNo++}</td><td>{Html(Path.GetFileName(x.ADocument))}</td><td>{Html(x.ALocationDisplay)}</td><td>{Html(x.ALayoutType)} / {Html(x.AVisibility)}</td><td>{Html(Path.GetFileName(x.BDocument))}</td><td>{Html(x.BLocationDisplay)}</td><td>{Html(x.BLayoutType)} / {Html(x.BVisibility)}</td><td>{Html(x.FinalSimilarity.ToString("P1"))}</td><td>{Html(x.Conclusion)}</td></tr>");
            }
            if (imageList.Count == 0) sb.AppendLine("<tr><td colspan='9'>暂无图片查重结果。如需导出图片部分，请先执行“文档图片查重”。</td></tr>");
            sb.AppendLine("</table>");

            // This section is skipped entirely when there are no marked copies.
            if (markedList.Count > 0)
            {
                sb.AppendLine("<h2>四、图片标记副本</h2>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>原文档</th><th>标记副本</th><th>标记图片数</th></tr>");
                foreach (var m in markedList)
                {
                    sb.AppendLine($"<tr><td>{Html(Path.GetFileName(m.OriginalPath))}</td><td>{Html(m.OutputPath)}</td><td>{m.MarkedImageCount}</td></tr>");
                }
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<h2>五、重点重复片段（文字）</h2>");
            int textDetailNo = 1;
            foreach (var pair in textList)
            {
                sb.AppendLine($"<h3>{textDetailNo}. {Html(pair.AFile)} vs {Html(pair.BFile)}</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>序号</th><th>A位置</th><th>B位置</th><th>字数</th><th>重复内容</th></tr>");
                for (int i = 0; i < pair.Segments.Count; i++)
                {
                    var seg = pair.Segments[i];
                    // Segment text longer than 800 characters is cut by TrimLong before encoding,
                    // which keeps very long duplicates from swamping the page; start positions are
                    // written as raw numbers.
                    sb.AppendLine($"<tr><td>{i + 1}</td><td>{seg.AStart}</td><td>{seg.BStart}</td><td>{seg.Length}</td><td>{Html(TrimLong(seg.Text, 800))}</td></tr>");
                }
                // A pair with zero segments still gets its heading and a one-row table, so every
                // text pair listed in the summary has a matching detail block.
                if (pair.Segments.Count == 0) sb.AppendLine("<tr><td colspan='5'>未发现明显重复片段。</td></tr>");
                sb.AppendLine("</table>");
                textDetailNo++;
            }

            sb.AppendLine("<h2>六、重点重复图片（图片）</h2>");
            int imageDetailNo = 1;
            foreach (var x in imageList)
            {
                sb.AppendLine($"<h3>{imageDetailNo}. {Html(Path.GetFileName(x.ADocument))} ↔ {Html(Path.GetFileName(x.BDocument))}</h3>");
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>项目</th><th>A文档</th><th>B文档</th></tr>");
                sb.AppendLine($"<tr><td>图片序号</td><td>{x.AImageIndex}</td><td>{x.BImageIndex}</td></tr>");
                sb.AppendLine($"<tr><td>位置定位</td><td>{Html(x.ALocationDisplay)}</td><td>{Html(x.BLocationDisplay)}</td></tr>");
                sb.AppendLine($"<tr><td>布局/可见性</td><td>{Html(x.ALayoutType)} / {Html(x.AVisibility)}</td><td>{Html(x.BLayoutType)} / {Html(x.BVisibility)}</td></tr>");
                sb.AppendLine($"<tr><td>附近文字</td><td>{Html(x.AAnchorText)}</td><td>{Html(x.BAnchorText)}</td></tr>");
                sb.AppendLine($"<tr><td>判断</td><td colspan='2'>{Html(x.Conclusion)} / 图片重复率 {Html(x.FinalSimilarity.ToString("P1"))}</td></tr>");
                sb.AppendLine("</table>");
                imageDetailNo++;
            }
            // Unlike the text details, an empty image list yields a single paragraph instead of an
            // empty table.
            if (imageList.Count == 0) sb.AppendLine("<p>暂无重点重复图片记录。</p>");

            sb.AppendLine("<p class='small'>说明：本报告由标客查重系统 V2.6.1 自动生成，整合文字查重、图片查重、图片详情定位与标记副本信息。</p>");
            sb.AppendLine("</body></html>");
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Opens the document through the &lt;body&gt; tag, with embedded styles that define the
        /// .summary and .small classes used by both exporters. Callers must call this first and
        /// append the closing &lt;/body&gt;&lt;/html&gt; themselves.
        /// </summary>
        private static void AppendHtmlHead(StringBuilder sb, string title)
        {
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine($"<title>{Html(title)}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{font-family:'Microsoft YaHei',SimSun,Arial;font-size:12pt;line-height:1.65;color:#222;}");
            sb.AppendLine("h1{text-align:center;font-size:22pt;margin:20px 0;}h2{font-size:16pt;border-bottom:1px solid #999;padding-bottom:6px;margin-top:24px;}h3{font-size:13pt;margin:16px 0 6px;}table{border-collapse:collapse;width:100%;margin:12px 0;}th,td{border:1px solid #777;padding:6px 8px;vertical-align:top;}th{background:#f2f2f2;font-weight:bold;text-align:center;}.summary td{font-weight:bold;}.small{font-size:10pt;color:#666;}");
            sb.AppendLine("</style></head><body>");
        }

        /// <summary>
        /// Null or empty input yields "". Otherwise the text is cut to maxLen characters plus
        /// "...", so a 1000-character string with a limit of 800 becomes 803 characters.
        /// </summary>
        private static string TrimLong(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= maxLen ? text : text.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// Encoding runs before the replacements so the inserted &lt;br&gt; tags stay live markup.
        /// "\r\n" is replaced before "\n" so that a Windows line break becomes one &lt;br&gt;, not
        /// a stray carriage return followed by &lt;br&gt;. Null becomes an empty string.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value ?? "").Replace("\r\n", "<br>").Replace("\n", "<br>");
        }
    }
}
