/*
 * Opens a Word document through late-bound COM automation, hidden and read-only, then lists its
 * inline shapes followed by its floating shapes. For each shape it records a running index, the
 * page of its range or anchor, a layout label, a visibility label and nearby text. Every step
 * swallows its own errors, so the caller gets an empty or partial list rather than an exception.
 * The finally block closes the document without saving, quits Word and releases the COM objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace WordDupCheck
{
    public static class WordImagePageLocator
    {
        /// <summary>
        /// Selector passed to Range.Information to ask for the page number at the range's active
        /// end.
        /// </summary>
        private const int WdActiveEndPageNumber = 3;

        public static List<WordImagePageInfo> TryGetImagePageInfo(string documentPath)
        {
            var result = new List<WordImagePageInfo>();

            try
            {
                // A missing file returns the empty list before Word is ever started.
                if (!File.Exists(documentPath))
                    return result;

                // Null when no Word.Application ProgID is registered, which also yields an empty
                // list.
                Type wordType = Type.GetTypeFromProgID("Word.Application");
                if (wordType == null)
                    return result;

                object wordApp = null;
                object doc = null;

                try
                {
                    wordApp = Activator.CreateInstance(wordType);

                    dynamic word = wordApp;

                    // Keeps Word hidden and sets DisplayAlerts to 0 so no dialog can block the
                    // automation.
                    word.Visible = false;
                    word.DisplayAlerts = 0;

                    // The arguments are boxed into object locals because Open takes them by ref.
                    object fileName = documentPath;
                    object readOnly = true;
                    object visible = false;

                    doc = word.Documents.Open(
                        ref fileName,
                        ReadOnly: ref readOnly,
                        Visible: ref visible
                    );

                    // One counter shared by both loops, so with 3 inline and 2 floating shapes the
                    // floating ones get indexes 4 and 5.
                    int imageIndex = 1;

                    /*
                     * 1) 嵌入型图片： InlineShapes
                     */
                    try
                    {
                        // Word collections are 1-based, so the loop runs from 1 to Count
                        // inclusive.
                        int inlineCount = (int)((dynamic)doc).InlineShapes.Count;

                        for (int i = 1; i <= inlineCount; i++)
                        {
                            dynamic inlineShape = ((dynamic)doc).InlineShapes[i];

                            result.Add(new WordImagePageInfo
                            {
                                ImageIndex = imageIndex++,
                                PageNumber = SafeGetPage(inlineShape.Range),
                                LayoutType = "嵌入型",
                                Visibility = "未发现隐藏",
                                AnchorText = SafeGetText(inlineShape.Range)
                            });
                        }
                    }
                    catch
                    {
                    }

                    /*
                     * 2) 浮动型图片： Shapes
                     */
                    try
                    {
                        // A failure in the inline loop does not skip this loop, and entries added
                        // before any failure stay in the list.
                        int shapeCount = (int)((dynamic)doc).Shapes.Count;

                        for (int i = 1; i <= shapeCount; i++)
                        {
                            // A floating shape's page and text are taken from its Anchor range.
                            dynamic shape = ((dynamic)doc).Shapes[i];

                            result.Add(new WordImagePageInfo
                            {
                                ImageIndex = imageIndex++,
                                PageNumber = SafeGetPage(shape.Anchor),
                                LayoutType = "浮动型",
                                Visibility = SafeGetVisible(shape),
                                AnchorText = SafeGetText(shape.Anchor)
                            });
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    try
                    {
                        // The document is closed without saving and released before Word is quit.
                        if (doc != null)
                        {
                            object doNotSaveChanges = false;
                            ((dynamic)doc).Close(ref doNotSaveChanges);
                            Marshal.FinalReleaseComObject(doc);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (wordApp != null)
                        {
                            ((dynamic)wordApp).Quit();
                            Marshal.FinalReleaseComObject(wordApp);
                        }
                    }
                    catch
                    {
                    }

                    // Forces finalization of COM wrappers left by the dynamic calls so they do not
                    // keep Word alive.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch
            {
            }

            return result;
        }

        private static int SafeGetPage(dynamic range)
        {
            try
            {
                // Tries the indexed-property form first, then the get_Information accessor; if
                // both fail, page 1 is reported, so 1 can also mean unknown.
                return Convert.ToInt32(range.Information[WdActiveEndPageNumber]);
            }
            catch
            {
                try
                {
                    return Convert.ToInt32(range.get_Information(WdActiveEndPageNumber));
                }
                catch
                {
                    return 1;
                }
            }
        }

        private static string SafeGetVisible(dynamic shape)
        {
            try
            {
                // Only a Visible value of 0 counts as hidden; any other value, or an error reading
                // it, gives the not-hidden label.
                bool hidden = Convert.ToInt32(shape.Visible) == 0;
                return hidden ? "可能隐藏" : "未发现隐藏";
            }
            catch
            {
                return "未发现隐藏";
            }
        }

        private static string SafeGetText(dynamic range)
        {
            try
            {
                // Line breaks become spaces so the text stays on one line; blank text and errors
                // give the same fallback label.
                string text = Convert.ToString(range.Text) ?? "";
                text = text.Replace("\r", " ").Replace("\n", " ").Trim();

                if (string.IsNullOrWhiteSpace(text))
                    return "未找到附近文字";

                return Trim(text, 80);
            }
            catch
            {
                return "未找到附近文字";
            }
        }

        /// <summary>
        /// A 100-character text becomes its first 80 characters plus "...", 83 in all; text of
        /// exactly 80 characters is returned unchanged.
        /// </summary>
        private static string Trim(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            if (text.Length > max)
                return text.Substring(0, max) + "...";

            return text;
        }
    }
}
