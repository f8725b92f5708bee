/*
 * xUnit tests for image extraction and comparison, red-marked copies, reports, cancellation and
 * the conclusion bands. Check builds two documents whose pictures are chosen by a number. Only A's
 * first picture and B's second picture share number 0, and the tests expect exactly that pair to
 * be found.
 */
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace WordDupCheck.Tests;

public class ImageCheckTests
{
    private static (List<DocumentImageItem> Images, List<DocumentImageDuplicateResult> Results, string A, string B) Check(TestDocs docs)
    {
        string a = docs.Pictures("A.docx", ("甲图：公司外观", 0), ("甲图：组织结构", 1));
        string b = docs.Pictures("B.docx", ("乙图：办公环境", 2), ("乙图：公司外观照片", 0));
        var images = DocumentImageChecker.ExtractImages(a).Concat(DocumentImageChecker.ExtractImages(b)).ToList();
        // Uses the same 0.82 threshold as the window's default.
        return (images, DocumentImageChecker.CompareExtractedImages(images, 0.82), a, b);
    }

    [Fact]
    public void Check_FindsTheSharedPicture_WithItsLocation()
    {
        using var docs = new TestDocs();
        var (images, results, a, b) = Check(docs);

        // Two pictures in each of the two documents.
        Assert.Equal(4, images.Count);
        var pair = Assert.Single(results);
        // Image indexes are 1-based in document order within each document.
        Assert.Equal((a, 1, b, 2), (pair.ADocument, pair.AImageIndex, pair.BDocument, pair.BImageIndex));
        Assert.Equal("完全相同", pair.Conclusion);
        // Expects page 1 / paragraph 1 in A and page 2 / paragraph 2 in B.
        Assert.Equal(("第1页 / 第1段", "第2页 / 第2段"), (pair.ALocationDisplay, pair.BLocationDisplay));
        Assert.Equal(("甲图：公司外观", "乙图：公司外观照片"), (pair.AAnchorText, pair.BAnchorText));
    }

    [Fact]
    public void MarkedCopies_RedMarkTheDuplicatedPictures_AndAddTheNote()
    {
        using var docs = new TestDocs();
        var (images, results, a, b) = Check(docs);
        // Shaped like the window's _images: each document's images grouped by path.
        var cached = images.GroupBy(x => x.DocumentPath).ToDictionary(g => g.Key, g => g.ToList());

        var outputs = DocumentImageChecker.CreateMarkedCopies(new[] { a, b }, results, Path.Combine(docs.Folder, "marked"), cached);

        // Both documents get a copy because each holds one image of the pair.
        Assert.Equal(2, outputs.Count);
        Assert.All(outputs, o => Assert.Equal(1, o.MarkedImageCount));
        // The copy name is the original name plus a suffix, and copies come back in input order.
        Assert.Equal(Path.Combine(docs.Folder, "marked", "A_图片标记副本.docx"), outputs[0].OutputPath);
        using var doc = WordprocessingDocument.Open(outputs[0].OutputPath, false);
        var main = doc.MainDocumentPart!;
        // A notice paragraph is inserted at the start of the body.
        Assert.StartsWith("【标客查重系统提示】", main.Document.Body!.FirstChild!.InnerText);
        var parts = main.ImageParts.Select(p => { using var s = p.GetStream(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }).ToList();
        // The duplicated first image is altered by the red mark, while the second, unduplicated
        // image stays byte-identical.
        Assert.NotEqual(images[0].Bytes, parts[0]);
        Assert.Equal(images[1].Bytes, parts[1]);
    }

    [Fact]
    public void MarkedCopies_KeepTheTiffFormat_AndSameNamedDocumentsGetTheirOwnCopy()
    {
        // TIFF pictures, in two documents with the same file name in different folders.
        using var docs = new TestDocs { PictureType = (ImagePartType.Tiff, System.Drawing.Imaging.ImageFormat.Tiff) };
        Directory.CreateDirectory(Path.Combine(docs.Folder, "乙"));
        string a = docs.Pictures("扫描件.docx", ("甲扫描", 1)), b = docs.Pictures(Path.Combine("乙", "扫描件.docx"), ("乙扫描", 1));
        var results = DocumentImageChecker.CompareExtractedImages(DocumentImageChecker.ExtractImages(a).Concat(DocumentImageChecker.ExtractImages(b)).ToList());

        var outputs = DocumentImageChecker.CreateMarkedCopies(new[] { a, b }, results, Path.Combine(docs.Folder, "marked"));

        // The second copy gets a _1 suffix instead of overwriting the first.
        Assert.Equal(new[] { "扫描件_图片标记副本.docx", "扫描件_图片标记副本_1.docx" }, outputs.Select(o => Path.GetFileName(o.OutputPath)));
        foreach (var output in outputs)
        {
            Assert.Equal(1, output.MarkedImageCount);
            using var doc = WordprocessingDocument.Open(output.OutputPath, false);
            using var stream = doc.MainDocumentPart!.ImageParts.Single().GetStream();
            using var image = System.Drawing.Image.FromStream(stream);
            // Marking keeps the picture in TIFF format.
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Tiff.Guid, image.RawFormat.Guid);
        }
    }

    [Fact]
    public void Reports_ListThePair_AndTheCombinedReportTakesItFromTheSession()
    {
        using var docs = new TestDocs();
        var (_, results, a, b) = Check(docs);
        var marked = new List<MarkedDocumentOutput> { new() { OriginalPath = a, OutputPath = "A_图片标记副本.docx", MarkedImageCount = 1 } };
        string imageReport = Path.Combine(docs.Folder, "images.doc"), combined = Path.Combine(docs.Folder, "combined.doc");

        ImageCompareReportExporter.ExportImageWordReport(results, imageReport, marked);
        ImageCompareSessionCache.Update(new[] { a, b }, results, marked);
        // With no text results, the combined report takes its image section entirely from the
        // session cache.
        ImageCompareReportExporter.ExportCombinedWordReport(new List<CompareResult>(), new Dictionary<string, string>(),
            ImageCompareSessionCache.LastResults, ImageCompareSessionCache.LastMarkedOutputs, combined);

        foreach (var report in new[] { imageReport, combined })
        {
            // The .doc report is HTML text, so it is decoded before searching for the expected
            // cells.
            string html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(report));
            Assert.Contains("<td>A.docx</td>", html);
            Assert.Contains("第2页 / 第2段", html);
            Assert.Contains("完全相同", html);
            Assert.Contains("乙图：公司外观照片", html);
            Assert.Contains("A_图片标记副本.docx", html);
        }
    }

    [Fact]
    public void Check_StopsWhenCancelled()
    {
        using var docs = new TestDocs();
        var (images, _, a, _) = Check(docs);
        using var cts = new CancellationTokenSource();
        // The token is already cancelled, so both calls must throw before finishing.
        cts.Cancel();

        Assert.ThrowsAny<OperationCanceledException>(() => DocumentImageChecker.ExtractImages(a, token: cts.Token));
        Assert.ThrowsAny<OperationCanceledException>(() => DocumentImageChecker.CompareExtractedImages(images, 0.82, cts.Token));
    }

    [Fact]
    public void Conclusion_FollowsTheReportBands()
    {
        // Exact score 1 means identical, 0.90 is the lowest highly similar value, and 0.8999 falls
        // into the moderate or light band.
        Assert.Equal("完全相同", new DocumentImageDuplicateResult { ExactScore = 1, FinalSimilarity = 1 }.Conclusion);
        Assert.Equal("高度相似", new DocumentImageDuplicateResult { FinalSimilarity = 0.90 }.Conclusion);
        Assert.Equal("中度/轻度相似", new DocumentImageDuplicateResult { FinalSimilarity = 0.8999 }.Conclusion);
    }
}
