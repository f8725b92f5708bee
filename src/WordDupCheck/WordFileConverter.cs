/*
 * Produces a .docx path for a Word document: .docx input is returned as-is, and .doc input is
 * converted by driving an installed Microsoft Word through late-bound COM. The converted copy is
 * saved beside the source under a new name. The Word document and application are closed and
 * released whether the conversion succeeds or fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WordDupCheck;

public static class WordFileConverter
{
    private const int WdFormatDocumentDefault = 16; // docx

    /// <summary>
    /// The extension is lowercased before comparison, so ".DOCX" also returns the path unchanged,
    /// with no copy made. Any extension other than .doc or .docx throws.
    /// </summary>
    public static string EnsureDocxCopy(string filePath, Action<string>? log = null)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("文件不存在", filePath);
        }

        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".docx")
        {
            return filePath;
        }

        if (extension != ".doc")
        {
            throw new NotSupportedException("仅支持 .doc 和 .docx 文件。");
        }

        return ConvertDocToDocx(filePath, log);
    }

    public static string ConvertDocToDocx(string sourceFile, Action<string>? log = null)
    {
        if (!File.Exists(sourceFile))
        {
            throw new FileNotFoundException("文件不存在", sourceFile);
        }

        if (!Path.GetExtension(sourceFile).Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("当前转换功能仅支持 .doc 文件。");
        }

        // The ProgID lookup yields null when Word is not registered on the machine, so the method
        // fails here before choosing an output name.
        Type? wordType = Type.GetTypeFromProgID("Word.Application");
        if (wordType == null)
        {
            throw new InvalidOperationException("未检测到 Microsoft Word。DOC 转 DOCX 需要本机安装 Microsoft Word。");
        }

        string folder = Path.GetDirectoryName(sourceFile) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(sourceFile);
        string outputPath = Path.Combine(folder, baseName + "_转换版.docx");
        int index = 1;
        // The loop never overwrites an existing file. If the base "_转换版.docx" name is taken, it
        // tries suffixes _1, _2 and so on until a name is free.
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(folder, $"{baseName}_转换版_{index}.docx");
            index++;
        }

        dynamic? wordApplication = null;
        dynamic? document = null;
        try
        {
            wordApplication = Activator.CreateInstance(wordType);
            // Hiding Word and turning off its alerts keeps dialogs from blocking the automation.
            wordApplication!.Visible = false;
            wordApplication!.DisplayAlerts = 0;

            object fileName = sourceFile;
            object readOnly = true;
            object visible = false;
            // Opening read-only leaves the source .doc untouched.
            document = wordApplication!.Documents.Open(ref fileName, ReadOnly: ref readOnly, Visible: ref visible);

            object target = outputPath;
            object format = WdFormatDocumentDefault;
            document!.SaveAs2(ref target, ref format);

            log?.Invoke(Path.GetFileName(sourceFile) + " 已转换为 " + Path.GetFileName(outputPath));
            return outputPath;
        }
        catch (Exception ex)
        {
            // Any failure is rethrown as one exception type. Only the original message is carried
            // over.
            throw new InvalidOperationException("DOC 转 DOCX 失败：" + ex.Message);
        }
        finally
        {
            // Each release step sits in its own try, so a failing Close still lets Word quit.
            // Cleanup errors are swallowed so they cannot replace the method's result or
            // exception.
            try
            {
                if (document != null)
                {
                    object saveChanges = false;
                    document.Close(ref saveChanges);
                    Marshal.FinalReleaseComObject(document);
                }
            }
            catch
            {
            }

            try
            {
                if (wordApplication != null)
                {
                    wordApplication.Quit();
                    Marshal.FinalReleaseComObject(wordApplication);
                }
            }
            catch
            {
            }

            // Forcing a collection lets any leftover COM wrappers be finalized, so the Word
            // process can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
