/*
 * Builds throwaway .docx files for the tests inside a new temporary folder, which Dispose deletes
 * again. Create is the one path to disk. It makes an empty document with a body, passes the main
 * part and the body to a fill callback, saves, and returns the file path. Text and Pictures are
 * fill callbacks built on Create. Pictures draws each image with Picture and embeds it through a
 * hand-built inline drawing from InlineXml, using whatever PictureType is set when it runs.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = System.Drawing.Color;

namespace WordDupCheck.Tests;

/// <summary>Builds small .docx files with OpenXml in a temporary folder.</summary>
public sealed class TestDocs : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each instance its own folder, so tests running in parallel do not
    /// share files.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "wdc-tests-" + Guid.NewGuid().ToString("N"));

    public TestDocs() => Directory.CreateDirectory(Folder);

    /// <summary>
    /// Each string becomes its own paragraph holding one run, and Preserve keeps any leading and
    /// trailing spaces in the text.
    /// </summary>
    public string Text(string name, params string[] paragraphs) =>
        Create(name, (main, body) => body.Append(paragraphs.Select(p => new Paragraph(new Run(new Text(p) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })))));

    /// <summary>The part type and image format that Pictures stores its pictures in.</summary>
    public (PartTypeInfo Part, ImageFormat Format) PictureType { get; set; } = (ImagePartType.Png, ImageFormat.Png);

    /// <summary>One paragraph a picture: its caption, the picture (Picture(variant)), then a page break.</summary>
    public string Pictures(string name, params (string Caption, int Variant)[] pictures) =>
        Create(name, (main, body) =>
        {
            // Numbers the docPr and cNvPr ids 1, 2, 3 and so on, so each drawing in the document
            // gets a distinct id.
            int id = 1;
            foreach (var (caption, variant) in pictures)
            {
                // Each picture gets its own image part, so two captions with the same variant
                // store the image twice.
                var part = main.AddImagePart(PictureType.Part);
                using (var ms = new MemoryStream(Picture(variant, PictureType.Format))) part.FeedData(ms);
                body.Append(new Paragraph(new Run(new Text(caption)), new Run(new Drawing(InlineXml(main.GetIdOfPart(part), id++))),
                    new Run(new Break { Type = BreakValues.Page })));
            }
        });

    public string Create(string name, Action<MainDocumentPart, Body> fill)
    {
        string path = Path.Combine(Folder, name);
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        // Body is non-null here because it was created on the line above.
        fill(main, main.Document.Body!);
        // Save writes the document XML, and disposing doc at the end of the method closes the
        // package, so the file is complete when the path is returned.
        main.Document.Save();
        return path;
    }

    /// <summary>0: red left half, 1: blue top half, 2: green bottom-right quarter, on white.</summary>
    public static byte[] Picture(int variant, ImageFormat format)
    {
        using var bmp = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // Any variant other than 0 or 1 falls to the default arm and draws the green quarter.
            var (color, rect) = variant switch
            {
                0 => (Color.Red, new Rectangle(0, 0, 32, 64)),
                1 => (Color.Blue, new Rectangle(0, 0, 64, 32)),
                _ => (Color.Green, new Rectangle(32, 32, 32, 32))
            };
            using var brush = new SolidBrush(color);
            g.FillRectangle(brush, rect);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, format);
        return ms.ToArray();
    }

    /// <summary>
    /// The 609600 EMU extent is 64 pixels at 9525 EMU per pixel, which matches the 64x64 bitmap
    /// from Picture.
    /// </summary>
    private static string InlineXml(string relId, int id) =>
        "<w:drawing xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'>" +
        "<wp:inline xmlns:wp='http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing'><wp:extent cx='609600' cy='609600'/>" +
        $"<wp:docPr id='{id}' name='Picture {id}'/><a:graphic xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main'>" +
        "<a:graphicData uri='http://schemas.openxmlformats.org/drawingml/2006/picture'><pic:pic xmlns:pic='http://schemas.openxmlformats.org/drawingml/2006/picture'>" +
        $"<pic:nvPicPr><pic:cNvPr id='{id}' name='p{id}.png'/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill>" +
        $"<a:blip xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships' r:embed='{relId}'/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
        "<pic:spPr><a:xfrm><a:off x='0' y='0'/><a:ext cx='609600' cy='609600'/></a:xfrm><a:prstGeom prst='rect'/></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>";

    public void Dispose()
    {
        // Errors are swallowed so that a file still held open cannot make disposal throw and hide
        // the test's own result.
        try { Directory.Delete(Folder, true); } catch { }
    }
}
