/*
 * Writes one CSV line per result under a fixed header and quotes every field, so commas, quotes
 * and line breaks inside file names or samples stay within one cell; the file is UTF-8 with a byte
 * order mark.
 */
using System.Text;

namespace WordDupCheck;

public static class ReportExporter
{
    public static void ExportCsv(IEnumerable<CompareResult> results, string filePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("序号,A文档,B文档,A文档有效字数,B文档有效字数,重复字数,重复率,重复片段数量,重复详情示例");

        int i = 1;
        foreach (var r in results)
        {
            string sample = r.Segments.Count == 0 ? "" : r.Segments[0].Text;
            // The sample is the first segment cut to 120 characters, with no ellipsis added.
            if (sample.Length > 120) sample = sample[..120];
            sb.AppendLine(string.Join(",",
                Escape(i.ToString()),
                Escape(r.AFile),
                Escape(r.BFile),
                Escape(r.ALength.ToString()),
                Escape(r.BLength.ToString()),
                Escape(r.DuplicateChars.ToString()),
                Escape(r.DuplicateRate.ToString("P2")),
                Escape(r.SegmentCount.ToString()),
                Escape(sample)));
            i++;
        }
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(true));
    }

    private static string Escape(string value)
    {
        // Quotes are doubled, so a "b" becomes "a ""b""" once wrapped.
        value = value.Replace("\"", "\"\"");
        return "\"" + value + "\"";
    }
}
