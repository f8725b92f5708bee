/*
 * Holds details about one image in a Word document: its index, page, layout, visibility and anchor
 * text.
 */
namespace WordDupCheck;

public sealed class WordImagePageInfo
{
    public int ImageIndex { get; set; }
    public int PageNumber { get; set; }
    public string LayoutType { get; set; } = "未知";
    public string Visibility { get; set; } = "未发现隐藏";
    public string AnchorText { get; set; } = "";
}
