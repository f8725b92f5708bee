/*
 * Holds the settings, per-document text and per-pair result shapes used by a duplicate check, plus
 * the normalizer that turns raw text into the form that is compared. Normalize first removes
 * whitelisted phrases from the raw text and then drops characters according to the option flags,
 * so EffectiveLength counts only what survives both steps.
 */
using System.Globalization;
using System.Text;

namespace WordDupCheck;

public sealed class CompareOptions
{
    public CompareMode Mode { get; set; }
    public bool IgnoreCase { get; set; } = true;
    public bool IgnorePunctuation { get; set; } = true;
    public bool IgnoreWhitespace { get; set; } = true;
    public bool IgnoreNumbers { get; set; } = false;
    public int MinMatchLength { get; set; } = 8;
    /// <summary>
    /// The set is case-insensitive, so entries that differ only in letter case count once;
    /// Normalize skips blank entries and trims the rest.
    /// </summary>
    public HashSet<string> WhiteList { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class DocumentText
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string RawText { get; init; } = "";
    public string NormalizedText { get; init; } = "";
    public int EffectiveLength => NormalizedText.Length;
}

public sealed class DuplicateSegment
{
    public int AStart { get; set; }
    public int BStart { get; set; }
    public int Length { get; set; }
    public string Text { get; set; } = "";
}

public sealed class CompareResult
{
    public string AFile { get; set; } = "";
    public string BFile { get; set; } = "";
    public int ALength { get; set; }
    public int BLength { get; set; }
    public int DuplicateChars { get; set; }
    public double DuplicateRate { get; set; }
    public int SegmentCount { get; set; }
    public List<DuplicateSegment> Segments { get; set; } = new();
}

public static class TextNormalizer
{
    public static string Normalize(string input, CompareOptions options)
    {
        // Null, empty and whitespace-only input all yield an empty string before any whitelist
        // work is done.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        string text = input;
        // Phrases are removed from the raw text, so an entry that contains spaces or punctuation
        // still matches; removing a phrase can join its neighbours into new text.
        foreach (var word in options.WhiteList.Where(w => !string.IsNullOrWhiteSpace(w)))
        {
            text = text.Replace(word.Trim(), "", StringComparison.OrdinalIgnoreCase);
        }

        var sb = new StringBuilder(text.Length);
        // With the defaults, "Hello, World 2" becomes "helloworld2": the comma and the spaces are
        // dropped, and the digit stays because IgnoreNumbers is false.
        foreach (char ch in text)
        {
            if (options.IgnoreWhitespace && char.IsWhiteSpace(ch)) continue;
            if (options.IgnoreNumbers && char.IsDigit(ch)) continue;
            if (options.IgnorePunctuation && IsPunctuationOrSymbol(ch)) continue;
            sb.Append(options.IgnoreCase ? char.ToLowerInvariant(ch) : ch);
        }
        return sb.ToString();
    }

    private static bool IsPunctuationOrSymbol(char ch)
    {
        // Covers every punctuation category plus the math, currency, modifier and other symbol
        // categories; letters, digits, marks and separators are not matched here.
        var category = char.GetUnicodeCategory(ch);
        return category is UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation
            or UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation or UnicodeCategory.MathSymbol
            or UnicodeCategory.CurrencySymbol or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol;
    }
}
