/*
 * Produces a cleaned copy of a Word document, stripping core metadata, custom properties, the
 * thumbnail, comments, tracked-change markup and rsid entries in settings. CleanDocx checks the
 * path and extension, converts .doc input to .docx first, and copies the file to a name that is
 * not already taken. It then opens only that copy for editing and runs the cleanup helpers in a
 * fixed order before saving. The helpers share one CleanResult, whose comment and revision
 * counters they add to. The helpers wrap their edits in catch-all blocks, so a step that fails is
 * skipped silently and the later steps still run.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WordDupCheck;

/// <summary>
/// Holds the paths and counts reported by CleanDocx; Message is set only after every cleanup step
/// has finished.
/// </summary>
public sealed class CleanResult
{
    public string SourceFile { get; set; } = "";
    public string OutputFile { get; set; } = "";
    public int RemovedComments { get; set; }
    public int RemovedRevisions { get; set; }
    public string Message { get; set; } = "";
}

public static class WordInfoCleaner
{
    /// <summary>
    /// Throws for a missing file or for any extension other than .docx or .doc (compared
    /// case-insensitively); edits are made only to the copy, never to the input file.
    /// </summary>
    public static CleanResult CleanDocx(string sourceFile)
    {
        if (!File.Exists(sourceFile))
            throw new FileNotFoundException("文件不存在", sourceFile);

        var ext = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (ext != ".docx" && ext != ".doc")
            throw new NotSupportedException("Word 信息清理当前支持 .docx 和 .doc。");

        // After conversion, sourceFile holds the converted .docx path, so the copy and the
        // reported SourceFile both use that path instead of the .doc.
        if (ext == ".doc")
            sourceFile = WordFileConverter.ConvertDocToDocx(sourceFile, null);

        var dir = Path.GetDirectoryName(sourceFile) ?? "";
        var stem = Path.GetFileNameWithoutExtension(sourceFile);
        var output = Path.Combine(dir, stem + "_信息清理版.docx");

        // Example: if report_信息清理版.docx exists, the loop tries report_信息清理版_1.docx, then _2, and
        // stops at the first free name.
        int suffix = 1;
        while (File.Exists(output))
        {
            output = Path.Combine(dir, $"{stem}_信息清理版_{suffix}.docx");
            suffix++;
        }

        // Copies without overwriting, which is why the loop above must first find a free name.
        File.Copy(sourceFile, output);

        var result = new CleanResult
        {
            SourceFile = sourceFile,
            OutputFile = output
        };

        using (var doc = WordprocessingDocument.Open(output, true))
        {
            ClearPackageProperties(doc);
            RemoveCustomPropertiesAndThumbnail(doc);
            RemoveComments(doc, result);
            AcceptRevisions(doc, result);
            RemoveSettingsInfo(doc);

            // Only the main part is saved explicitly here; changes to the other parts are written
            // when the package is disposed at the end of the using block.
            doc.MainDocumentPart?.Document?.Save();
        }

        result.Message =
            $"已生成：{Path.GetFileName(output)}；清理批注 {result.RemovedComments} 处，修订 {result.RemovedRevisions} 处。";

        return result;
    }

    /// <summary>
    /// Blanks the core properties by setting them to empty strings rather than deleting them; if an
    /// exception occurs, the properties cleared before it stay cleared.
    /// </summary>
    private static void ClearPackageProperties(WordprocessingDocument doc)
    {
        try
        {
            var props = doc.PackageProperties;

            props.Creator = "";
            props.LastModifiedBy = "";
            props.Revision = "";
            props.Title = "";
            props.Subject = "";
            props.Description = "";
            props.Keywords = "";
            props.Category = "";
            props.ContentStatus = "";
            props.Identifier = "";
            props.Language = "";
            props.Version = "";
        }
        catch
        {
        }
    }

    private static void RemoveCustomPropertiesAndThumbnail(WordprocessingDocument doc)
    {
        try
        {
            if (doc.CustomFilePropertiesPart != null)
                doc.DeletePart(doc.CustomFilePropertiesPart);
        }
        catch
        {
        }

        try
        {
            if (doc.ThumbnailPart != null)
                doc.DeletePart(doc.ThumbnailPart);
        }
        catch
        {
        }
    }

    private static void RemoveComments(WordprocessingDocument doc, CleanResult result)
    {
        var main = doc.MainDocumentPart;
        if (main == null)
            return;

        try
        {
            if (main.WordprocessingCommentsPart != null)
            {
                // Example: a comments part holding 3 comments and a body with 3 references gives
                // 3, not 6, because the count is later replaced by the larger of the part count
                // and the reference count.
                result.RemovedComments += main.WordprocessingCommentsPart.Comments?.Elements<Comment>().Count() ?? 0;
                main.DeletePart(main.WordprocessingCommentsPart);
            }
        }
        catch
        {
        }

        // Unlike the steps around it, this read sits outside any try block.
        var body = main.Document.Body;
        if (body == null)
            return;

        try
        {
            // Each set is copied into a list before removal, because removing nodes while
            // enumerating Descendants would disturb the iteration; removing the markers leaves no
            // anchors pointing at the deleted part.
            var starts = body.Descendants<CommentRangeStart>().ToList();
            var ends = body.Descendants<CommentRangeEnd>().ToList();
            var refs = body.Descendants<CommentReference>().ToList();

            foreach (var x in starts)
                x.Remove();

            foreach (var x in ends)
                x.Remove();

            foreach (var x in refs)
                x.Remove();

            // 批注部件已计数时，正文中的引用是同一批注，不再重复计数。
            result.RemovedComments = Math.Max(result.RemovedComments, refs.Count);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts tracked changes. Deleted runs and move-source content are dropped. Inserted and
    /// move-target runs are unwrapped, keeping their content. Each wrapper element adds one to
    /// RemovedRevisions.
    /// </summary>
    private static void AcceptRevisions(WordprocessingDocument doc, CleanResult result)
    {
        var body = doc.MainDocumentPart?.Document.Body;
        if (body == null)
            return;

        try
        {
            var deleted = body.Descendants<DeletedRun>().ToList();
            result.RemovedRevisions += deleted.Count;

            foreach (var del in deleted)
            {
                del.Remove();
            }

            var inserted = body.Descendants<InsertedRun>().ToList();
            result.RemovedRevisions += inserted.Count;

            foreach (var ins in inserted)
            {
                // Deep clones of the direct Run children are inserted before the wrapper in their
                // original order; any other child elements are lost when the wrapper is removed.
                foreach (var run in ins.Elements<Run>().Select(r => (Run)r.CloneNode(true)).ToList())
                {
                    ins.InsertBeforeSelf(run);
                }

                ins.Remove();
            }

            var moveFrom = body.Descendants<MoveFrom>().ToList();
            foreach (var mf in moveFrom)
            {
                result.RemovedRevisions++;
                mf.Remove();
            }

            var moveTo = body.Descendants<MoveTo>().ToList();
            foreach (var mt in moveTo)
            {
                result.RemovedRevisions++;

                foreach (var run in mt.Elements<Run>().Select(r => (Run)r.CloneNode(true)).ToList())
                {
                    mt.InsertBeforeSelf(run);
                }

                mt.Remove();
            }

            // Removes leftover deletion and move-source markup matched by local name, catching
            // elements the typed queries missed, such as stray delText; these removals are not
            // counted.
            var others = body.Descendants()
                .Where(e =>
                    e.LocalName.Equals("del", StringComparison.OrdinalIgnoreCase)
                    || e.LocalName.Equals("delText", StringComparison.OrdinalIgnoreCase)
                    || e.LocalName.Equals("moveFrom", StringComparison.OrdinalIgnoreCase)
                    || e.LocalName.Equals("moveFromRangeStart", StringComparison.OrdinalIgnoreCase)
                    || e.LocalName.Equals("moveFromRangeEnd", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var other in others)
                other.Remove();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes every settings element whose local name starts with rsid (case-insensitive), then
    /// saves the settings part directly.
    /// </summary>
    private static void RemoveSettingsInfo(WordprocessingDocument doc)
    {
        try
        {
            var settings = doc.MainDocumentPart?.DocumentSettingsPart?.Settings;
            if (settings == null)
                return;

            var rsids = settings.Descendants()
                .Where(e =>
                    e.LocalName.StartsWith("rsid", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var rsid in rsids)
                rsid.Remove();

            settings.Save();
        }
        catch
        {
        }
    }
}
