/*
 * Keeps the latest document image comparison in static properties for the life of the process so
 * that other code can read it back. Update replaces all four values together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WordDupCheck
{
    public static class ImageCompareSessionCache
    {
        /// <summary>本会话最近一次文档图片查重结果。</summary>
        public static List<DocumentImageDuplicateResult> LastResults { get; private set; } =
            new List<DocumentImageDuplicateResult>();
        public static List<string> LastFiles { get; private set; } = new List<string>();
        public static List<MarkedDocumentOutput> LastMarkedOutputs { get; private set; } =
            new List<MarkedDocumentOutput>();
        /// <summary>
        /// MinValue marks that Update has not yet run in this session.
        /// </summary>
        public static DateTime LastUpdated { get; private set; } = DateTime.MinValue;

        public static void Update(IEnumerable<string> files,
            IEnumerable<DocumentImageDuplicateResult> results,
            IEnumerable<MarkedDocumentOutput> markedOutputs = null)
        {
            // Duplicate paths differing only in case are collapsed to the first occurrence.
            LastFiles = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            LastResults = results.ToList();
            // A null markedOutputs is stored as an empty list, so readers never see null.
            LastMarkedOutputs = (markedOutputs ?? new List<MarkedDocumentOutput>()).ToList();
            LastUpdated = DateTime.Now;
        }
    }
}
