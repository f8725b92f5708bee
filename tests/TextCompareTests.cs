/*
 * Tests the duplicate checker end to end. It reads .docx files into raw and normalized text,
 * compares pairs of documents or one document with itself, highlights matches in a copy, exports
 * reports, and lists segments in DetailsForm. Expected lengths and positions are counted on
 * normalized text, which by default drops punctuation, whitespace and paragraph breaks and
 * lowercases letters.
 */
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using Control = System.Windows.Forms.Control;

namespace WordDupCheck.Tests;

public class TextCompareTests
{
    /// <summary>
    /// Fourteen characters with no punctuation, so normalization leaves the clause unchanged and it
    /// matches as 14 characters.
    /// </summary>
    private const string Clause = "甲方应当按时支付全部合同款项";

    [Fact]
    public void Pairwise_ReadsDocuments_AndFindsTheSharedPassage()
    {
        using var docs = new TestDocs();
        var options = new CompareOptions { Mode = CompareMode.PairWise };
        var read = new[]
        {
            docs.Text("A.docx", Clause + "。", "其他内容ABC"),
            docs.Text("B.docx", "乙方说明：" + Clause + "。"),
            docs.Text("C.docx", "完全不同的一段文字内容而已")
        }.Select(f => DocxTextReader.Read(f, options)).ToList();

        // RawText joins paragraphs with a newline and keeps the punctuation, unlike
        // NormalizedText.
        Assert.Equal(Clause + "。\n其他内容ABC", read[0].RawText);
        var results = new List<CompareResult>();
        // Looping over i < j gives the pair order A-B, A-C, B-C, so results[0] is A compared with
        // B.
        for (int i = 0; i < read.Count; i++)
            for (int j = i + 1; j < read.Count; j++)
                results.Add(DuplicationEngine.Compare(read[i], read[j], options));

        Assert.Equal(3, results.Count);
        var ab = results[0];
        // A normalizes to the clause (14) plus 其他内容abc (7), giving 21. B loses its colon and full
        // stop, giving 4 + 14 = 18.
        Assert.Equal(("A.docx", "B.docx", 21, 18, 14), (ab.AFile, ab.BFile, ab.ALength, ab.BLength, ab.DuplicateChars));
        // The shared characters on both sides are divided by both lengths: (14 + 14) / (21 + 18) =
        // 28/39.
        Assert.Equal(28.0 / 39, ab.DuplicateRate, 6);
        Assert.Equal(Clause, Assert.Single(ab.Segments).Text);
        // BStart is 4 because four characters of prefix remain once the colon is removed.
        Assert.Equal((0, 4), (ab.Segments[0].AStart, ab.Segments[0].BStart));
        Assert.All(results.Skip(1), r => Assert.Equal(0, r.DuplicateChars));
    }

    [Fact]
    public void SelfCheck_FindsAPassageRepeatedInsideOneDocument()
    {
        using var docs = new TestDocs();
        var options = new CompareOptions { Mode = CompareMode.SelfCheck };
        var doc = DocxTextReader.Read(docs.Text("D.docx", "重复的句子出现在这里。", "中间的其他文字。", "重复的句子出现在这里。"), options);

        var result = DuplicationEngine.SelfCompare(doc, options);

        // Two 10-character sentences plus the 7-character middle one, without their full stops: 10
        // + 7 + 10 = 27.
        Assert.Equal(27, result.ALength);
        Assert.Equal("重复的句子出现在这里", Assert.Single(result.Segments).Text);
        // The second copy starts after the first sentence and the middle one, at 10 + 7 = 17.
        Assert.Equal(17, result.Segments[0].BStart);
        Assert.Equal(10.0 / 27, result.DuplicateRate, 6);
    }

    [Fact]
    public void Options_ChangeTheNormalizedText_AsTheirNamesSay()
    {
        using var docs = new TestDocs();
        string file = docs.Text("E.docx", "Hello, World 2024！", "项目名称");
        string Read(Action<CompareOptions> set)
        {
            var options = new CompareOptions();
            set(options);
            return DocxTextReader.Read(file, options).NormalizedText;
        }

        // The defaults lowercase letters and strip the comma, the full-width exclamation mark, the
        // spaces and the paragraph break, but keep digits.
        Assert.Equal("helloworld2024项目名称", Read(_ => { }));
        Assert.Equal("HelloWorld2024项目名称", Read(o => o.IgnoreCase = false));
        Assert.Equal("hello,world2024！项目名称", Read(o => o.IgnorePunctuation = false));
        Assert.Equal("hello world 2024\n项目名称", Read(o => o.IgnoreWhitespace = false));
        Assert.Equal("helloworld项目名称", Read(o => o.IgnoreNumbers = true));
        // WhiteList entries are removed from the text, and "WORLD" also removes "World", so
        // whitelist matching here ignores case.
        Assert.Equal("hello2024", Read(o => { o.WhiteList.Add("WORLD"); o.WhiteList.Add("项目名称"); }));
    }

    [Fact]
    public void Compare_FindsNothingBelowTheMinimumLength()
    {
        // NormalizedText is set directly, so no file is read. Its five characters contain no
        // repeated run of three, so SelfCompare finds nothing.
        var shortDoc = new DocumentText { FilePath = "S.docx", NormalizedText = "短文本重复" };
        // Comparing the text with itself finds nothing under the defaults, so the default minimum
        // length is above 5. Lowering it to 2 lets all 5 characters match.
        Assert.Equal(0, DuplicationEngine.Compare(shortDoc, shortDoc, new CompareOptions()).DuplicateChars);
        Assert.Equal(5, DuplicationEngine.Compare(shortDoc, shortDoc, new CompareOptions { MinMatchLength = 2 }).DuplicateChars);
        Assert.Empty(DuplicationEngine.SelfCompare(shortDoc, new CompareOptions { MinMatchLength = 3 }).Segments);
    }

    [Fact]
    public void HighlightFile_MarksExactlyTheDuplicatedCharacters()
    {
        using var docs = new TestDocs();
        // The clause is split over two runs, the second one bold, and is broken by a full-width
        // comma. Matching therefore has to cross run boundaries and skip punctuation.
        string file = docs.Create("H.docx", (main, body) => body.Append(new Paragraph(
            new Run(new Text("前言部分。甲方应当，按时支付")),
            new Run(new RunProperties(new Bold()), new Text("全部合同款项。结尾")))));
        var logs = new List<string>();

        string output = DocxHighlighter.HighlightFile(file, new[] { Clause }, new CompareOptions(), logs.Add);

        Assert.Equal(Path.Combine(docs.Folder, "H_查重高亮版.docx"), output);
        Assert.Contains("1 处", Assert.Single(logs));
        using var doc = WordprocessingDocument.Open(output, false);
        var runs = doc.MainDocumentPart!.Document.Body!.Descendants<Run>().ToList();
        Assert.Equal("前言部分。甲方应当，按时支付全部合同款项。结尾", string.Concat(runs.Select(r => r.InnerText)));
        // The highlighted runs together spell the clause without its comma, so the comma stays
        // unhighlighted and the runs are split at the edges of the match.
        Assert.Equal("甲方应当按时支付全部合同款项", string.Concat(runs.Where(r => r.RunProperties?.Highlight != null).Select(r => r.InnerText)));
        // Runs split out of the bold run keep the Bold property, both inside the match and after
        // it.
        Assert.All(runs.Where(r => r.InnerText.Contains("结尾") || r.InnerText.Contains("合同")), r => Assert.NotNull(r.RunProperties?.Bold));
    }

    [Fact]
    public void Reports_ListThePairs_Segments_AndHighlightCopies()
    {
        using var docs = new TestDocs();
        var result = new CompareResult
        {
            AFile = "A.docx", BFile = "B.docx", ALength = 21, BLength = 18, DuplicateChars = 14, DuplicateRate = 28.0 / 39, SegmentCount = 1,
            Segments = { new DuplicateSegment { AStart = 0, BStart = 4, Length = 14, Text = Clause } }
        };
        var highlights = new Dictionary<string, string> { ["A.docx"] = "/docs/A_查重高亮版.docx" };
        string csv = Path.Combine(docs.Folder, "r.csv"), word = Path.Combine(docs.Folder, "r.doc"),
            excel = Path.Combine(docs.Folder, "r.xls"), combined = Path.Combine(docs.Folder, "c.doc");

        ReportExporter.ExportCsv(new[] { result }, csv);
        ReportDocumentExporter.ExportWordReport(new[] { result }, word, highlights);
        ReportDocumentExporter.ExportExcelReport(new[] { result }, excel, highlights);
        ImageCompareReportExporter.ExportCombinedWordReport(new[] { result }, highlights, new List<DocumentImageDuplicateResult>(), null!, combined);

        Assert.Contains("\"A.docx\",\"B.docx\",\"21\",\"18\",\"14\"", File.ReadAllText(csv));
        foreach (var report in new[] { word, excel, combined })
        {
            // The reports are HTML, so entities are decoded before the test looks for the clause
            // and the file cell.
            string html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(report));
            Assert.Contains("<td>A.docx</td>", html);
            Assert.Contains(Clause, html);
            Assert.Contains("A_查重高亮版.docx", html);
        }
    }

    [Fact]
    public void DetailsForm_ListsEverySegment_OrSaysThereIsNone()
    {
        var result = new CompareResult
        {
            AFile = "A.docx", BFile = "B.docx",
            Segments = { new DuplicateSegment { AStart = 0, BStart = 4, Length = 14, Text = Clause }, new DuplicateSegment { AStart = 30, BStart = 40, Length = 9, Text = "第二处重复的内容啊" } }
        };
        // The grid is one level down, inside a container control on the form.
        static DataGridView Grid(Form f) => f.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<DataGridView>().Single();

        using (var form = new DetailsForm(result))
        {
            var rows = Grid(form).Rows.Cast<DataGridViewRow>().ToList();
            Assert.Equal(2, rows.Count);
            // The cells hold the 1-based row number, then AStart, BStart, Length and Text.
            Assert.Equal(new object[] { 2, 30, 40, 9, "第二处重复的内容啊" }, rows[1].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
        }
        using (var empty = new DetailsForm(new CompareResult { AFile = "A.docx", BFile = "C.docx" }))
        {
            // A result with no segments still shows one row, with placeholder text in the fifth
            // column.
            Assert.Equal("无明显重复", Assert.Single(Grid(empty).Rows.Cast<DataGridViewRow>()).Cells[4].Value);
        }
    }
}
