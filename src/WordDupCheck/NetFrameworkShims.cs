// What net48 lacks, that the program calls and no package supplies.
using System.Windows.Forms;

namespace WordDupCheck
{
    /// <summary>On newer .NET this class is generated; on net48 it does the same start-up work.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class TextBoxShims
    {
        private static readonly ToolTip PlaceholderHints = new();

        /// <summary>net48 TextBox has no placeholder: the hint is shown as the box's tooltip.</summary>
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => PlaceholderHints.GetToolTip(box);
                set => PlaceholderHints.SetToolTip(box, value);
            }
        }
    }

    internal static class StringShims
    {
        extension(string text)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                var sb = new System.Text.StringBuilder(text.Length);
                int start = 0, index;
                while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
                {
                    sb.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }
                return sb.Append(text, start, text.Length - start).ToString();
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Needed by array ranges such as raw[..16] on net48.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
