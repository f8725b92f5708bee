/*
 * Finds duplicate or visually similar images across Word documents and writes marked copies of the
 * documents that contain them. ExtractImages turns each document's image parts into items that
 * carry raw bytes, a SHA-256 digest, a 256-bit average hash and a 64-bin colour histogram, plus an
 * estimated page, paragraph and nearby text. CompareExtractedImages scores every cross-document
 * pair and keeps those at or above the threshold. CreateMarkedCopies takes those result rows and
 * tints the matched images red in a copy of each affected document. Both extraction and marking
 * identify an image by its 1-based position in MainDocumentPart.ImageParts, so that ordering ties
 * items, results and marked parts together.
 */
using System.Drawing;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WordDupCheck
{
    public static class DocumentImageChecker
    {
        /// <summary>
        /// Opens a .docx working copy read-only and returns one item per image part, numbered from
        /// 1 in ImageParts order. A document with no main part or body yields an empty list.
        /// Location data comes from two lookups: the OpenXML paragraph scan, keyed by relationship
        /// id, and, when requested, WordImagePageLocator, keyed by the same ordinal. Duplicate
        /// ordinals from the locator keep their first entry.
        /// </summary>
        public static List<DocumentImageItem> ExtractImages(string documentPath, bool usePreciseWordPage = false, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();

            string workingDocx = WordFileConverter.EnsureDocxCopy(documentPath);
            var result = new List<DocumentImageItem>();
            using var doc = WordprocessingDocument.Open(workingDocx, false);
            var main = doc.MainDocumentPart;
            if (main is null || main.Document?.Body is null)
            {
                return result;
            }

            var openXmlMap = BuildOpenXmlLocationMap(main);
            var preciseMap = usePreciseWordPage
                ? WordImagePageLocator.TryGetImagePageInfo(workingDocx)
                    .GroupBy(x => x.ImageIndex)
                    .ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<int, WordImagePageInfo>();

            int imageIndex = 1;
            foreach (var imagePart in main.ImageParts)
            {
                token.ThrowIfCancellationRequested();
                using var stream = imagePart.GetStream();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                var bytes = ms.ToArray();
                var relId = main.GetIdOfPart(imagePart);
                // An image part that no direct body paragraph references, such as one inside a
                // table or a header, finds no entry here.
                openXmlMap.TryGetValue(relId, out var openXmlLocation);
                preciseMap.TryGetValue(imageIndex, out var precise);

                var item = new DocumentImageItem
                {
                    DocumentPath = documentPath,
                    ImageIndex = imageIndex,
                    ContentType = imagePart.ContentType,
                    SizeBytes = bytes.Length,
                    Bytes = bytes,
                    Sha256 = ComputeSha256(bytes),
                    PartUri = imagePart.Uri.ToString(),
                    PageNumber = precise?.PageNumber > 0 ? precise.PageNumber : openXmlLocation?.PageNumber ?? 1,
                    ParagraphIndex = openXmlLocation?.ParagraphIndex ?? imageIndex,
                    AnchorText = !string.IsNullOrWhiteSpace(precise?.AnchorText) && precise.AnchorText != "未找到附近文字"
                        ? precise.AnchorText
                        : openXmlLocation?.AnchorText ?? "未找到附近文字",
                    LayoutType = precise?.LayoutType ?? openXmlLocation?.LayoutType ?? "嵌入型",
                    Visibility = precise?.Visibility ?? openXmlLocation?.Visibility ?? "未发现隐藏"
                };

                // Sets Hash and Histogram, or empty arrays if the bytes can't be decoded. The
                // comparer treats empty features as a score of 0.
                TryComputeVisualFeatures(item);
                result.Add(item);
                imageIndex++;
            }

            return result;
        }

        /// <summary>
        /// Walks only the body's direct paragraphs and estimates pages by counting breaks. Each
        /// relationship id found in a DrawingML blip or a VML image maps to the paragraph where it
        /// first appears. Ids compare case-insensitively, and later references to the same id are
        /// ignored.
        /// </summary>
        private static Dictionary<string, ImageLocationInfo> BuildOpenXmlLocationMap(MainDocumentPart main)
        {
            var map = new Dictionary<string, ImageLocationInfo>(StringComparer.OrdinalIgnoreCase);
            int page = 1;
            int paragraphIndex = 0;

            foreach (var para in main.Document.Body.Elements<Paragraph>())
            {
                paragraphIndex++;
                // Paragraph text flattened and cut to 80 characters; a blank paragraph gives the
                // not-found placeholder.
                string anchor = TrimText(para.InnerText, 80);
                var ids = new List<string>();
                ids.AddRange(para.Descendants<DocumentFormat.OpenXml.Drawing.Blip>()
                    .Select(x => x.Embed?.Value ?? "").Where(x => x.Length > 0));
                ids.AddRange(para.Descendants<DocumentFormat.OpenXml.Vml.ImageData>()
                    .Select(x => x.RelationshipId?.Value ?? "").Where(x => x.Length > 0));

                foreach (var id in ids)
                {
                    if (!map.ContainsKey(id))
                    {
                        map[id] = new ImageLocationInfo
                        {
                            PageNumber = page,
                            ParagraphIndex = paragraphIndex,
                            AnchorText = anchor,
                            LayoutType = "嵌入型",
                            Visibility = "未发现隐藏"
                        };
                    }
                }

                // The page counter rises after the paragraph's images are recorded, so an image in
                // the same paragraph as a rendered or explicit page break keeps the earlier page
                // number.
                if (para.Descendants<LastRenderedPageBreak>().Any() ||
                    para.Descendants<Break>().Any(b => b.Type != null && b.Type == BreakValues.Page))
                {
                    page++;
                }
            }

            return map;
        }

        /// <summary>
        /// Extracts images from each distinct path, compared case-insensitively, and then compares
        /// them all with no progress callback. Duplicate paths are dropped so a document is not
        /// compared against itself under a second entry.
        /// </summary>
        public static List<DocumentImageDuplicateResult> CompareDocuments(
            IEnumerable<string> documentPaths,
            double threshold = 0.82,
            bool usePreciseWordPage = false,
            CancellationToken token = default)
        {
            var paths = documentPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var allImages = new List<DocumentImageItem>();

            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                allImages.AddRange(ExtractImages(path, usePreciseWordPage, token));
            }

            return CompareExtractedImages(allImages, threshold, token, null);
        }

        /// <summary>进度 0～100：按候选图片对比次数占总对数比例（已跳过同文件内部比较）。</summary>
        public static List<DocumentImageDuplicateResult> CompareExtractedImages(
            List<DocumentImageItem> allImages,
            double threshold = 0.82,
            CancellationToken token = default,
            Action<int>? progressPercent = null)
        {
            // Compares every unordered pair once, i<j, skips pairs from the same document, and
            // returns matches sorted by final score descending, then by A's file name, then by A's
            // image index.
            var results = new List<DocumentImageDuplicateResult>();

            // For n images there are n(n−1)/2 pairs. The floor of 1 keeps the percentage division
            // from dividing by zero when there are 0 or 1 images.
            long totalPairs = Math.Max(1L, (long)allImages.Count * (allImages.Count - 1) / 2L);
            long compared = 0;
            int lastPct = -1;
            // Because final = 0.75·hash + 0.25·histogram and the histogram score is at most 1, a
            // pair can only reach the threshold if hash ≥ (threshold − 0.25)/0.75. With the
            // default 0.82 that gives 0.57/0.75 = 0.76, so pairs below 0.76 hash similarity are
            // skipped without computing the histogram.
            double minHashScore = Math.Max(0, (threshold - 0.25) / 0.75);

            for (int i = 0; i < allImages.Count; i++)
            {
                for (int j = i + 1; j < allImages.Count; j++)
                {
                    token.ThrowIfCancellationRequested();
                    compared++;
                    // Progress is checked every 32 pairs and reported only when the integer
                    // percentage changes. Skipped same-document pairs still count toward it.
                    if ((compared & 31) == 0)
                    {
                        int pct = (int)(compared * 100 / totalPairs);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progressPercent?.Invoke(pct);
                        }
                    }

                    var a = allImages[i];
                    var b = allImages[j];
                    if (string.Equals(a.DocumentPath, b.DocumentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Byte-identical images, with equal hex digests, score 1 on every measure and
                    // bypass the visual checks.
                    double exact = a.Sha256 == b.Sha256 ? 1.0 : 0.0;
                    double hashScore = 0;
                    double histScore = 0;
                    double final = 0;

                    if (exact >= 1.0)
                    {
                        hashScore = 1.0;
                        histScore = 1.0;
                        final = 1.0;
                    }
                    else
                    {
                        // An image without features scores 0 here and is dropped by the cut-off,
                        // unless the threshold is 0.25 or lower. Such images therefore match
                        // mainly through identical bytes.
                        hashScore = a.Hash.Length > 0 && b.Hash.Length > 0 ? HashSimilarity(a.Hash, b.Hash) : 0;
                        if (hashScore < minHashScore)
                        {
                            continue;
                        }

                        histScore = a.Histogram.Length > 0 && b.Histogram.Length > 0 ? HistogramIntersection(a.Histogram, b.Histogram) : 0;
                        final = hashScore * 0.75 + histScore * 0.25;
                    }

                    if (final >= threshold)
                    {
                        results.Add(new DocumentImageDuplicateResult
                        {
                            ADocument = a.DocumentPath,
                            AImageIndex = a.ImageIndex,
                            APageNumber = a.PageNumber,
                            AParagraphIndex = a.ParagraphIndex,
                            AAnchorText = a.AnchorText,
                            ALocationDisplay = a.LocationDisplay,
                            ALayoutType = a.LayoutType,
                            AVisibility = a.Visibility,
                            BDocument = b.DocumentPath,
                            BImageIndex = b.ImageIndex,
                            BPageNumber = b.PageNumber,
                            BParagraphIndex = b.ParagraphIndex,
                            BAnchorText = b.AnchorText,
                            BLocationDisplay = b.LocationDisplay,
                            BLayoutType = b.LayoutType,
                            BVisibility = b.Visibility,
                            ExactScore = exact,
                            HashSimilarity = Clamp01(hashScore),
                            HistogramSimilarity = Clamp01(histScore),
                            FinalSimilarity = Clamp01(final)
                        });
                    }
                }
            }

            progressPercent?.Invoke(100);
            return results.OrderByDescending(r => r.FinalSimilarity).ThenBy(r => Path.GetFileName(r.ADocument)).ThenBy(r => r.AImageIndex).ToList();
        }

        /// <summary>
        /// Writes a marked .docx copy into outputFolder for each document named in at least one
        /// result row, skipping documents with no marks. The original bytes come from cachedImages
        /// when present; otherwise images are re-extracted without the precise locator. Result
        /// document paths must match documentPaths case-insensitively to be found.
        /// </summary>
        public static List<MarkedDocumentOutput> CreateMarkedCopies(
            IEnumerable<string> documentPaths,
            IEnumerable<DocumentImageDuplicateResult> results,
            string outputFolder,
            IReadOnlyDictionary<string, List<DocumentImageItem>>? cachedImages = null,
            CancellationToken token = default)
        {
            var documents = documentPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Directory.CreateDirectory(outputFolder);
            var allImagesByDoc = new Dictionary<string, List<DocumentImageItem>>(StringComparer.OrdinalIgnoreCase);

            foreach (var doc in documents)
            {
                token.ThrowIfCancellationRequested();
                if (cachedImages is not null && cachedImages.TryGetValue(doc, out var images))
                {
                    allImagesByDoc[doc] = images;
                }
                else
                {
                    allImagesByDoc[doc] = ExtractImages(doc, token: token);
                }
            }

            // Collects, for each document, the set of image ordinals that appear on either side of
            // any result row.
            var markSet = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in results)
            {
                AddMark(markSet, row.ADocument, row.AImageIndex);
                AddMark(markSet, row.BDocument, row.BImageIndex);
            }

            var outputs = new List<MarkedDocumentOutput>();
            foreach (var doc in documents)
            {
                token.ThrowIfCancellationRequested();
                if (!markSet.TryGetValue(doc, out var markedIndexes) || markedIndexes.Count == 0)
                {
                    continue;
                }

                string workDocx = WordFileConverter.EnsureDocxCopy(doc);
                string name = Path.GetFileNameWithoutExtension(doc);
                string output = Path.Combine(outputFolder, name + "_图片标记副本.docx");
                // The name gets _1, _2, ... only when it clashes with an output already produced
                // in this call. An existing file on disk with the same name is overwritten by the
                // copy below.
                for (int suffix = 1; outputs.Any(o => string.Equals(o.OutputPath, output, StringComparison.OrdinalIgnoreCase)); suffix++)
                {
                    output = Path.Combine(outputFolder, $"{name}_图片标记副本_{suffix}.docx");
                }
                File.Copy(workDocx, output, true);

                int count = 0;
                using var markedDoc = WordprocessingDocument.Open(output, true);
                var mainPart = markedDoc.MainDocumentPart;
                if (mainPart is not null)
                {
                    var images = allImagesByDoc[doc];
                    int seq = 1;
                    // Image parts are walked in the same order ExtractImages used, so seq lines up
                    // with ImageIndex.
                    foreach (var imagePart in mainPart.ImageParts)
                    {
                        token.ThrowIfCancellationRequested();
                        if (markedIndexes.Contains(seq))
                        {
                            var item = images.FirstOrDefault(x => x.ImageIndex == seq);
                            if (item is not null)
                            {
                                // An empty array means the image could not be redrawn or
                                // re-encoded in its own format. Such a part is left unchanged and
                                // not counted.
                                byte[] newBytes = TryCreateRedMarkedImage(item.Bytes, item.ContentType);
                                if (newBytes.Length > 0)
                                {
                                    // FileMode.Create replaces the part's content rather than
                                    // writing over the start of the old bytes.
                                    using var partStream = imagePart.GetStream(FileMode.Create, FileAccess.Write);
                                    partStream.Write(newBytes, 0, newBytes.Length);
                                    count++;
                                }
                            }
                        }
                        seq++;
                    }

                    // The notice is added even when count is 0, because every image failed to
                    // re-encode.
                    AddTopNote(mainPart, count);
                }

                outputs.Add(new MarkedDocumentOutput
                {
                    OriginalPath = doc,
                    OutputPath = output,
                    MarkedImageCount = count
                });
            }

            return outputs;
        }

        private static void AddMark(Dictionary<string, HashSet<int>> markSet, string docPath, int imageIndex)
        {
            if (!markSet.TryGetValue(docPath, out var set))
            {
                set = new HashSet<int>();
                markSet[docPath] = set;
            }
            set.Add(imageIndex);
        }

        /// <summary>
        /// Inserts a bold, red notice paragraph reporting count as the first element of the body
        /// and saves the part. FontSize is in half-points, so "24" is 12 pt.
        /// </summary>
        private static void AddTopNote(MainDocumentPart main, int count)
        {
            if (main.Document?.Body is null)
            {
                return;
            }

            var p = new Paragraph();
            var run = new Run(new RunProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "C62828" },
                new Bold(),
                new FontSize { Val = "24" }));
            run.Append(new Text($"【标客查重系统提示】本文件已生成图片标记副本，检测到 {count} 处重复/相似图片，相关图片已用红色高亮标记，请人工复核。"));
            p.Append(run);
            main.Document.Body.InsertAt(p, 0);
            main.Document.Save();
        }

        /// <summary>
        /// Redraws the image onto a 32-bit ARGB canvas and adds a translucent red wash, a red
        /// border and a labelled tag in the top-left corner. It then encodes the result back in the
        /// source format. Any failure, including decoding errors and the NotSupportedException for
        /// vector formats, returns an empty array.
        /// </summary>
        private static byte[] TryCreateRedMarkedImage(byte[] sourceBytes, string contentType)
        {
            try
            {
                using var ms = new MemoryStream(sourceBytes);
                using var src = System.Drawing.Image.FromStream(ms);
                using var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                    using var overlay = new SolidBrush(System.Drawing.Color.FromArgb(90, 255, 0, 0));
                    g.FillRectangle(overlay, 0, 0, bmp.Width, bmp.Height);

                    // Border is 1/25 of the shorter side but at least 8 px. For 1000×600 that is
                    // 600/25 = 24 px.
                    int borderWidth = Math.Max(8, Math.Min(bmp.Width, bmp.Height) / 25);
                    using var pen = new Pen(System.Drawing.Color.FromArgb(230, 220, 0, 0), borderWidth);
                    // Offsetting by half the pen width keeps the whole stroke inside the bitmap.
                    g.DrawRectangle(pen, borderWidth / 2, borderWidth / 2, bmp.Width - borderWidth, bmp.Height - borderWidth);

                    // Tag is a third of the width clamped to 120–220 px and an eighth of the
                    // height clamped to 40–60 px. For 1000×600 that is min(333, 220) = 220 by
                    // min(75, 60) = 60, with a 20-pt font from 60/3.
                    int tagWidth = Math.Min(220, Math.Max(120, bmp.Width / 3));
                    int tagHeight = Math.Min(60, Math.Max(40, bmp.Height / 8));
                    using var tagBrush = new SolidBrush(System.Drawing.Color.FromArgb(235, 198, 40, 40));
                    g.FillRectangle(tagBrush, 0, 0, tagWidth, tagHeight);
                    using var font = new System.Drawing.Font("Microsoft YaHei", Math.Max(12, tagHeight / 3), System.Drawing.FontStyle.Bold);
                    using var fontBrush = new SolidBrush(System.Drawing.Color.White);
                    var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("重复/相似图片", font, fontBrush, new System.Drawing.RectangleF(0, 0, tagWidth, tagHeight), format);
                }

                using var output = new MemoryStream();
                SaveBitmapByContentType(bmp, output, contentType);
                return output.ToArray();
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Picks the encoder by substring of the lower-cased MIME type, so that the rewritten part
        /// still matches its declared content type. PNG, GIF, BMP and TIFF are checked first, then
        /// JPEG. Any other type throws.
        /// </summary>
        private static void SaveBitmapByContentType(Bitmap bmp, Stream output, string contentType)
        {
            contentType = (contentType ?? "").ToLowerInvariant();
            if (contentType.Contains("png"))
            {
                bmp.Save(output, ImageFormat.Png);
                return;
            }
            if (contentType.Contains("gif"))
            {
                bmp.Save(output, ImageFormat.Gif);
                return;
            }
            if (contentType.Contains("bmp"))
            {
                bmp.Save(output, ImageFormat.Bmp);
                return;
            }
            if (contentType.Contains("tif"))
            {
                bmp.Save(output, ImageFormat.Tiff);
                return;
            }
            if (!contentType.Contains("jpeg") && !contentType.Contains("jpg"))
            {
                // EMF/WMF 等格式无法按原格式写回，保留原图，不写入与部件类型不符的数据。
                throw new NotSupportedException("无法按原格式写回标记图片：" + contentType);
            }
            // Uses the JPEG encoder at quality 90 when it is available, and the default JPEG
            // settings otherwise.
            var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (codec is not null)
            {
                using var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                bmp.Save(output, codec, ep);
            }
            else
            {
                bmp.Save(output, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Returns the digest as uppercase hex. The comparer only checks digests for equality.
        /// </summary>
        private static string ComputeSha256(byte[] bytes)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// On any decode or drawing failure both features become empty arrays instead of
        /// propagating the exception, so a single bad image does not stop extraction.
        /// </summary>
        private static void TryComputeVisualFeatures(DocumentImageItem item)
        {
            try
            {
                using var ms = new MemoryStream(item.Bytes);
                using var img = System.Drawing.Image.FromStream(ms);
                using var bmp = new Bitmap(img);
                item.Hash = ComputeAverageHash(bmp, 16);
                item.Histogram = ComputeHistogram(bmp);
            }
            catch
            {
                item.Hash = Array.Empty<bool>();
                item.Histogram = Array.Empty<double>();
            }
        }

        /// <summary>
        /// Average hash: the image is scaled to size×size (16×16 gives 256 bits), each pixel is
        /// converted to integer luma with weights 299/587/114, and each bit is set where that pixel
        /// is at or above the mean. For example, pure red (255,0,0) gives 255·299/1000 = 76.
        /// </summary>
        private static bool[] ComputeAverageHash(Bitmap src, int size)
        {
            using var small = new Bitmap(size, size);
            using (var g = Graphics.FromImage(small))
            {
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, size, size));
            }

            var gray = new byte[size * size];
            long sum = 0;
            int k = 0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    var c = small.GetPixel(x, y);
                    byte v = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                    gray[k++] = v;
                    sum += v;
                }
            }

            double avg = (double)sum / gray.Length;
            var bits = new bool[gray.Length];
            for (int i = 0; i < gray.Length; i++)
            {
                bits[i] = gray[i] >= avg;
            }
            return bits;
        }

        /// <summary>
        /// Fraction of matching bits. A length difference counts as that many mismatches, and the
        /// total is divided by the longer length. For two 256-bit hashes differing in 20 bits that
        /// is 1 − 20/256 ≈ 0.922. Empty input gives 0.
        /// </summary>
        private static double HashSimilarity(bool[] a, bool[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            if (n == 0)
            {
                return 0;
            }
            int diff = Math.Abs(a.Length - b.Length);
            for (int i = 0; i < n; i++)
            {
                if (a[i] != b[i])
                {
                    diff++;
                }
            }
            int max = Math.Max(a.Length, b.Length);
            return 1.0 - (double)diff / max;
        }

        /// <summary>
        /// Builds a 64-bin colour histogram with 4 levels per channel, indexed r·16 + g·4 + b. For
        /// example, (200,100,30) gives 3·16 + 1·4 + 0 = 52. Sampling steps by width/256 and
        /// height/256, so a 1000-px-wide row samples every 3rd pixel. Counts are normalised to sum
        /// to 1.
        /// </summary>
        private static double[] ComputeHistogram(Bitmap bmp)
        {
            var hist = new double[64];
            int step = Math.Max(1, bmp.Width / 256);
            int stepY = Math.Max(1, bmp.Height / 256);
            int total = 0;

            for (int y = 0; y < bmp.Height; y += stepY)
            {
                for (int x = 0; x < bmp.Width; x += step)
                {
                    var c = bmp.GetPixel(x, y);
                    int rq = c.R / 64;
                    int gq = c.G / 64;
                    int bq = c.B / 64;
                    int idx = rq * 16 + gq * 4 + bq;
                    hist[idx] += 1;
                    total++;
                }
            }

            if (total > 0)
            {
                for (int i = 0; i < hist.Length; i++)
                {
                    hist[i] /= total;
                }
            }
            return hist;
        }

        /// <summary>
        /// Histogram intersection: the sum of per-bin minima. For two normalised histograms it
        /// falls between 0 and 1, and identical histograms give 1.
        /// </summary>
        private static double HistogramIntersection(double[] a, double[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                sum += Math.Min(a[i], b[i]);
            }
            return Clamp01(sum);
        }

        /// <summary>
        /// Turns line breaks into spaces and trims the text. Blank text becomes the not-found
        /// placeholder; anything longer than maxLen is cut to maxLen characters plus "...".
        /// </summary>
        private static string TrimText(string text, int maxLen)
        {
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return "未找到附近文字";
            }
            return text.Length > maxLen ? text[..maxLen] + "..." : text;
        }

        /// <summary>
        /// Maps NaN and infinities to 0 and clamps everything else into [0, 1].
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            return value < 0 ? 0 : value > 1 ? 1 : value;
        }
    }
}
