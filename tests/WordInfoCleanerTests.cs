/*
 * Checks that WordInfoCleaner.CleanDocx writes a cleaned copy of a document. In the copy, comments
 * and their markers are gone, tracked insertions remain as plain text, deletions are dropped and
 * the author properties are empty, while the source file is left unchanged.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace WordDupCheck.Tests;

public class WordInfoCleanerTests
{
    [Fact]
    public void CleanDocx_ClearsPropertiesAndComments_AcceptsTrackedChanges_KeepsOriginal()
    {
        using var docs = new TestDocs();
        string source = docs.Create("合同.docx", (main, body) =>
        {
            var comments = main.AddNewPart<WordprocessingCommentsPart>();
            // The comment text lives in the comments part, and the range markers and the reference
            // in the body link to it through Id 1.
            comments.Comments = new Comments(new Comment(new Paragraph(new Run(new Text("请修改")))) { Id = "1", Author = "审核人" });
            body.Append(new Paragraph(
                new CommentRangeStart { Id = "1" },
                new Run(new Text("保留正文")),
                new CommentRangeEnd { Id = "1" },
                new Run(new CommentReference { Id = "1" }),
                new InsertedRun(new Run(new Text("新增文字"))) { Id = "2", Author = "张三" },
                new DeletedRun(new Run(new DeletedText("删除文字"))) { Id = "3", Author = "张三" }));
        });
        // The package properties are set in a second open because Create returns a closed file,
        // and disposing the document saves them.
        using (var doc = WordprocessingDocument.Open(source, true))
        {
            doc.PackageProperties.Creator = "张三";
            doc.PackageProperties.LastModifiedBy = "李四";
        }

        var result = WordInfoCleaner.CleanDocx(source);

        Assert.Equal(Path.Combine(docs.Folder, "合同_信息清理版.docx"), result.OutputFile);
        Assert.Equal(1, result.RemovedComments);
        // One insertion plus one deletion count as two revisions.
        Assert.Equal(2, result.RemovedRevisions);
        Assert.Contains("清理批注 1 处，修订 2 处", result.Message);
        using (var cleaned = WordprocessingDocument.Open(result.OutputFile, false))
        {
            var body = cleaned.MainDocumentPart!.Document.Body!;
            // Accepting changes keeps the inserted text and drops the deleted text, so only the
            // two kept strings remain.
            Assert.Equal("保留正文新增文字", body.InnerText);
            Assert.Empty(body.Descendants<InsertedRun>());
            Assert.Empty(body.Descendants<CommentReference>());
            Assert.Null(cleaned.MainDocumentPart.WordprocessingCommentsPart);
            Assert.True(string.IsNullOrEmpty(cleaned.PackageProperties.Creator));
            Assert.True(string.IsNullOrEmpty(cleaned.PackageProperties.LastModifiedBy));
        }
        using (var original = WordprocessingDocument.Open(source, false))
        {
            Assert.Equal("张三", original.PackageProperties.Creator);
            Assert.Single(original.MainDocumentPart!.Document.Body!.Descendants<InsertedRun>());
        }
    }
}
