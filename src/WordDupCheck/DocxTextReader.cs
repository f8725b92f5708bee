/*
 * Reads a Word document's body as plain text, one line per paragraph, and returns it in raw and
 * normalized form for comparison. It opens the .docx path returned by
 * WordFileConverter.EnsureDocxCopy, but the result keeps the caller's original path.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WordDupCheck;

public static class DocxTextReader
{
    public static DocumentText Read(string filePath, CompareOptions options)
    {
        string docx = WordFileConverter.EnsureDocxCopy(filePath);
        using var doc = WordprocessingDocument.Open(docx, false);
        string raw = string.Join("\n", ParagraphTexts(doc.MainDocumentPart?.Document?.Body)
            .Select(texts => string.Concat(texts.Select(t => t.Text))));
        return new DocumentText
        {
            FilePath = filePath,
            RawText = raw,
            NormalizedText = TextNormalizer.Normalize(raw, options)
        };
    }

    /// <summary>正文每个段落自身的文字元素（w:t），按文档顺序；不含删除修订和嵌套段落的文字。</summary>
    internal static List<List<Text>> ParagraphTexts(Body? body)
    {
        if (body == null) return new();
        // A Text element is counted only for its nearest enclosing paragraph, so text in
        // paragraphs nested inside another paragraph is not repeated. Deleted revision text is
        // stored in a different element type and never appears here.
        return body.Descendants<Paragraph>()
            .Select(p => p.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().First() == p).ToList())
            .ToList();
    }
}
