/*
 * Data holders for comparing images between documents. They cover an image's page and paragraph
 * location, and a per-image record with raw bytes, SHA-256 text, a boolean hash array and a
 * histogram. There is also a pairwise match carrying both sides' locations and four scores, plus
 * the count of marked images written to an output copy.
 */
namespace WordDupCheck;

public sealed class ImageLocationInfo
{
    public int PageNumber { get; set; }
    public int ParagraphIndex { get; set; }
    public string AnchorText { get; set; } = "";
    public string LayoutType { get; set; } = "";
    public string Visibility { get; set; } = "";
}

public sealed class DocumentImageItem
{
    public string DocumentPath { get; set; } = "";
    public int ImageIndex { get; set; }
    public string ContentType { get; set; } = "";
    public int SizeBytes { get; set; }
    /// <summary>
    /// Bytes, Hash and Histogram default to empty arrays, so a record that has not been filled in
    /// reads as empty rather than null.
    /// </summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
    public string Sha256 { get; set; } = "";
    public string PartUri { get; set; } = "";
    public int PageNumber { get; set; }
    public int ParagraphIndex { get; set; }
    public string AnchorText { get; set; } = "";
    public string LayoutType { get; set; } = "";
    public string Visibility { get; set; } = "";
    public bool[] Hash { get; set; } = Array.Empty<bool>();
    public double[] Histogram { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Page 3, paragraph 12 renders as 第3页 / 第12段.
    /// </summary>
    public string LocationDisplay => $"第{PageNumber}页 / 第{ParagraphIndex}段";
}

public sealed class DocumentImageDuplicateResult
{
    public string ADocument { get; set; } = "";
    public int AImageIndex { get; set; }
    public int APageNumber { get; set; }
    public int AParagraphIndex { get; set; }
    public string AAnchorText { get; set; } = "";
    /// <summary>
    /// Unlike the computed LocationDisplay on DocumentImageItem, the location text here is stored
    /// and must be set by whoever builds the result.
    /// </summary>
    public string ALocationDisplay { get; set; } = "";
    public string ALayoutType { get; set; } = "";
    public string AVisibility { get; set; } = "";
    public string BDocument { get; set; } = "";
    public int BImageIndex { get; set; }
    public int BPageNumber { get; set; }
    public int BParagraphIndex { get; set; }
    public string BAnchorText { get; set; } = "";
    public string BLocationDisplay { get; set; } = "";
    public string BLayoutType { get; set; } = "";
    public string BVisibility { get; set; } = "";
    public double ExactScore { get; set; }
    public double HashSimilarity { get; set; }
    public double HistogramSimilarity { get; set; }
    public double FinalSimilarity { get; set; }

    /// <summary>
    /// ExactScore at 1.0 or above decides first, whatever FinalSimilarity is. Otherwise a
    /// FinalSimilarity of 0.93 gives 高度相似 and 0.89 gives 中度/轻度相似.
    /// </summary>
    public string Conclusion => ExactScore >= 1.0 ? "完全相同" : FinalSimilarity >= 0.90 ? "高度相似" : "中度/轻度相似";
}

public sealed class MarkedDocumentOutput
{
    public string OriginalPath { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public int MarkedImageCount { get; set; }
}
