/*
 * Main window of a Word duplicate checker. It collects .doc/.docx paths and turns the radio
 * buttons, checkboxes and whitelist box into a CompareOptions snapshot. It then reads every file
 * through DocxTextReader on a worker thread and passes the documents to DuplicationEngine in one
 * of three pairing modes. Results go into _results, whose order matches the rows of the results
 * grid; optional highlighted copies are recorded in _highlightOutputs so the report exporters can
 * refer to them. Most actions first pass through EnsureAuthorized, which may open an activation
 * dialog. Worker threads report through Log, which moves back to the UI thread before writing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WordDupCheck
{
    /// <summary>
    /// The form holds three pieces of state that must stay consistent: the file list, the results
    /// produced from it, and the highlight copies made for those results.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shown in the banner and the About box; when null, both show the unlicensed text instead
        /// of type, customer and expiry.
        /// </summary>
        private readonly LicenseInfo? _licenseInfo;
        /// <summary>
        /// All control fields are assigned in BuildUi, which the constructor calls, so the
        /// null-forgiving initializers only silence nullable warnings until then.
        /// </summary>
        private DataGridView gridFiles = null!;
        private DataGridView gridResults = null!;
        private TextBox txtLog = null!;
        private NumericUpDown numMinLen = null!;
        private CheckBox chkIgnoreCase = null!;
        private CheckBox chkIgnorePunctuation = null!;
        private CheckBox chkIgnoreWhitespace = null!;
        private CheckBox chkIgnoreNumbers = null!;
        private RadioButton rbPairwise = null!;
        private RadioButton rbOneToMany = null!;
        private RadioButton rbSingle = null!;
        private TextBox txtWhiteList = null!;
        private CheckBox chkCreateHighlight = null!;
        private Button btnAdd = null!;
        private Button btnClear = null!;
        private Button btnRun = null!;
        /// <summary>
        /// Kept in the order added, which matters because one-to-many mode treats the first entry
        /// as document A; AddFiles keeps repeated paths out with a case-insensitive check.
        /// </summary>
        private readonly List<string> _files = new();
        /// <summary>
        /// Row i of the results grid shows _results[i], with i + 1 in its first cell;
        /// ShowSelectedDetails relies on that number to map a selected row back to a result.
        /// </summary>
        private readonly List<CompareResult> _results = new();
        /// <summary>
        /// Highlight copy paths keyed by bare file name, compared case-insensitively; cleared
        /// together with _results in both ClearFiles and StartCompareAsync.
        /// </summary>
        private readonly Dictionary<string, string> _highlightOutputs = new(StringComparer.OrdinalIgnoreCase);

        public MainForm(LicenseInfo? licenseInfo = null)
        {
            _licenseInfo = licenseInfo;
            Text = "标客查重系统 V2.6.1";
            Width = 1280;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            AppIconHelper.Apply(this);
            // BuildUi has to run after _licenseInfo is set, because the banner label text is
            // computed from it during construction.
            BuildUi();
        }

        /// <summary>
        /// The license part is type, customer and expiry formatted as yyyy-MM-dd, or the unlicensed
        /// text when no info was passed. ShowAbout builds the same string separately, so a format
        /// change must be made in both places.
        /// </summary>
        private string BuildTitleText()
        {
            var licenseText = _licenseInfo == null
                ? "未授权"
                : $"{_licenseInfo.LicenseType}｜{_licenseInfo.Customer}｜到期：{_licenseInfo.ExpireDate:yyyy-MM-dd}";

            return "标客查重系统 V2.6.1    当前版本：统一授权中台正式接入版    授权：" +
                   licenseText +
                   "    支持：doc/docx 查重 / DOC转DOCX / 文档图片查重+图片页码/预览定位/可终止 / 图片查重详情/进度优化 / 综合总报告 / 本地安全增强 / 精准高亮 / Word报告 / Excel报告 / Word信息清理";
        }

        private void BuildUi()
        {
            Text = "标客查重系统 V2.6.1";
            BackColor = Color.FromArgb(245, 245, 247);
            Font = new Font("Segoe UI", 10F);

            // Five stacked rows: a 76 px banner, 160 px of options, two percentage rows for the
            // file and result grids, and a 110 px log. The percentage rows share whatever height
            // the fixed rows leave, in a 46:34 ratio, rather than taking those shares of the whole
            // form.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            Controls.Add(root);

            var title = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18, 14, 18, 12) };
            var lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                Text = BuildTitleText(),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 28, 30)
            };
            title.Controls.Add(lblTitle);
            root.Controls.Add(title, 0, 0);

            // Controls in this panel are placed by absolute Left/Top values rather than by layout,
            // so widening the form does not move them. The first row sits at Top 14, the main
            // buttons at 56 and the whitelist row near 102–110.
            var options = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };
            root.Controls.Add(options, 0, 1);

            // The three radios share this panel as their container, so checking one unchecks the
            // others. GetOptions tests pairwise first, then one-to-many, and treats anything else
            // as self-check.
            rbPairwise = new RadioButton { Text = "两两比对", Left = 10, Top = 14, Width = 90, Checked = true };
            rbOneToMany = new RadioButton { Text = "一对多", Left = 108, Top = 14, Width = 80 };
            rbSingle = new RadioButton { Text = "单文档自查", Left = 196, Top = 14, Width = 110 };
            chkIgnoreCase = new CheckBox { Text = "统一大小写", Left = 320, Top = 14, Width = 100, Checked = true };
            chkIgnorePunctuation = new CheckBox { Text = "忽略符号", Left = 430, Top = 14, Width = 90, Checked = true };
            chkIgnoreWhitespace = new CheckBox { Text = "忽略空格/换行", Left = 530, Top = 14, Width = 130, Checked = true };
            chkIgnoreNumbers = new CheckBox { Text = "忽略数字/页码", Left = 670, Top = 14, Width = 130 };
            chkCreateHighlight = new CheckBox { Text = "生成高亮副本", Left = 980, Top = 14, Width = 130, Checked = true };
            var lblLen = new Label { Text = "查重字数：", Left = 810, Top = 17, Width = 80 };
            // The minimum match length can be set from 2 to 50 and defaults to 8; GetOptions casts
            // the decimal value to int.
            numMinLen = new NumericUpDown { Left = 888, Top = 12, Width = 72, Minimum = 2, Maximum = 50, Value = 8 };

            options.Controls.AddRange(new Control[] { rbPairwise, rbOneToMany, rbSingle, chkIgnoreCase, chkIgnorePunctuation, chkIgnoreWhitespace, chkIgnoreNumbers, chkCreateHighlight, lblLen, numMinLen });

            // Shared top edge for the main button row.
            int y = 56;
            btnAdd = MakePrimaryButton("添加文件", 10, y, 100);
            btnAdd.Click += (_, _) => AddFiles();
            btnClear = MakeSecondaryButton("清空列表", 120, y, 100);
            btnClear.Click += (_, _) => ClearFiles();
            btnRun = MakePrimaryButton("开始查重", 230, y, 110);
            // The async lambda keeps the UI thread free while StartCompareAsync awaits its worker
            // tasks; failures during reading, comparing and highlighting are handled inside that
            // method's try block.
            btnRun.Click += async (_, _) => await StartCompareAsync();
            var btnExport = MakeSecondaryButton("导出报告 CSV", 350, y, 118);
            btnExport.Click += (_, _) => ExportReport();
            var btnDetails = MakeSecondaryButton("查看详情", 478, y, 100);
            btnDetails.Click += (_, _) => ShowSelectedDetails();
            var btnWord = MakeSecondaryButton("导出Word报告", 588, y, 118);
            btnWord.Click += (_, _) => ExportWordReport();
            var btnExcel = MakeSecondaryButton("导出Excel报告", 716, y, 118);
            btnExcel.Click += (_, _) => ExportExcelReport();
            var btnCombined = MakeSecondaryButton("综合总报告", 844, y, 112);
            btnCombined.Click += (_, _) => ExportCombinedReport();
            var btnImageCheck = MakeSecondaryButton("文档图片查重", 966, y, 100);
            btnImageCheck.Click += (_, _) => ShowDocumentImageCheck();
            var btnWordInfo = MakeSecondaryButton("Word信息清理", 1076, y, 126);
            btnWordInfo.Click += (_, _) => CleanWordInfo();
            var labelWhite = new Label { Text = "白名单词：", Left = 10, Top = 110, Width = 70 };
            txtWhiteList = new TextBox { Left = 80, Top = 104, Width = 720, Height = 26, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "多个词用逗号分隔，例如：有限公司,项目名称,招标编号" };
            var btnHelp = MakeSecondaryButton("使用说明", 814, 102, 100);
            btnHelp.Click += (_, _) => ShowHelp();
            var btnAbout = MakeSecondaryButton("关于软件", 924, 102, 100);
            btnAbout.Click += (_, _) => ShowAbout();
            var btnConvertDoc = MakeSecondaryButton("DOC转DOCX", 1034, 102, 110);
            btnConvertDoc.Click += (_, _) => ConvertDocFiles();

            options.Controls.AddRange(new Control[] { btnAdd, btnClear, btnRun, btnExport, btnDetails, btnWord, btnExcel, btnCombined, btnImageCheck, btnWordInfo, labelWhite, txtWhiteList, btnHelp, btnAbout, btnConvertDoc });

            // Read-only with full-row selection; it only mirrors _files and is rebuilt wholesale
            // by RefreshFileGrid.
            gridFiles = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            StyleGrid(gridFiles);
            gridFiles.Columns.Add("Index", "序号");
            gridFiles.Columns.Add("Path", "已添加文件列表");
            root.Controls.Add(gridFiles, 0, 2);

            gridResults = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            StyleGrid(gridResults);
            // The column order must match the value order in RefreshResultGrid's Rows.Add. The
            // Index column holds the 1-based position that ShowSelectedDetails converts back to a
            // list index.
            gridResults.Columns.Add("Index", "序号");
            gridResults.Columns.Add("AFile", "A文档");
            gridResults.Columns.Add("BFile", "B文档");
            gridResults.Columns.Add("ALen", "A字数");
            gridResults.Columns.Add("BLen", "B字数");
            gridResults.Columns.Add("DupChars", "重复字数");
            gridResults.Columns.Add("Rate", "文档重复率");
            gridResults.Columns.Add("Details", "重复详情");
            // Double-clicking uses the current row selection, not the clicked cell's coordinates,
            // so it behaves exactly like the details button.
            gridResults.CellDoubleClick += (_, _) => ShowSelectedDetails();
            root.Controls.Add(gridResults, 0, 3);

            // Append-only; written through Log so calls from worker threads are marshalled.
            txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            root.Controls.Add(txtLog, 0, 4);
        }

        /// <summary>
        /// Blue filled button with a fixed 34 px height; it is static and needs no form instance.
        /// </summary>
        internal static Button MakePrimaryButton(string text, int left, int top, int width)
        {
            var btn = new Button { Text = text, Left = left, Top = top, Width = width, Height = 34 };
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = Color.FromArgb(0, 122, 255);
            btn.ForeColor = Color.White;
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Light grey bordered variant, using the same 34 px height and positioning arguments as
        /// the primary button.
        /// </summary>
        internal static Button MakeSecondaryButton(string text, int left, int top, int width)
        {
            var btn = new Button { Text = text, Left = left, Top = top, Width = width, Height = 34 };
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = Color.FromArgb(242, 242, 247);
            btn.ForeColor = Color.FromArgb(28, 28, 30);
            btn.FlatAppearance.BorderColor = Color.FromArgb(229, 229, 234);
            btn.FlatAppearance.BorderSize = 1;
            return btn;
        }

        internal static void StyleGrid(DataGridView grid)
        {
            // The header colours set below only take effect because header visual styles are
            // turned off; with them on, the system theme draws the headers.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(250, 250, 252);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(28, 28, 30);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
            grid.ColumnHeadersHeight = 34;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(230, 240, 255);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(28, 28, 30);
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(44, 44, 46);
            grid.GridColor = Color.FromArgb(229, 229, 234);
        }

        /// <summary>
        /// Returns true at once when the local check passes. Otherwise it shows the failure
        /// message, opens LicenseForm modally and returns that form's Authorized flag. It logs
        /// either the block, together with the original failure reason, or the successful
        /// reactivation. Every caller returns immediately when this gives false.
        /// </summary>
        private bool EnsureAuthorized(string actionName)
        {
            var check = LicenseManager.CheckLocalLicense();
            if (check.IsValid)
            {
                return true;
            }

            MessageBox.Show(
                "授权状态异常，请重新激活后使用。" + Environment.NewLine + Environment.NewLine + check.Message,
                "授权异常",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            using var form = new LicenseForm();
            // The dialog is modal with this form as owner, so execution waits here until the user
            // closes it.
            form.ShowDialog(this);

            if (!form.Authorized)
            {
                Log("授权拦截：" + actionName + "，原因：" + check.Message);
                return false;
            }

            Log("授权重新激活成功，继续执行：" + actionName);
            return true;
        }

        /// <summary>
        /// The image check runs in its own modal form; ExportCombinedReport later reads image data
        /// from ImageCompareSessionCache rather than from anything held here.
        /// </summary>
        private void ShowDocumentImageCheck()
        {
            if (!EnsureAuthorized("文档图片查重"))
            {
                return;
            }

            using var f = new DocumentImageCheckForm();
            f.ShowDialog(this);
        }

        private void AddFiles()
        {
            if (!EnsureAuthorized("添加文件"))
            {
                return;
            }

            // Both .doc and .docx are accepted here, although CreateHighlightCopies later makes
            // copies only for .docx paths.
            using var dlg = new OpenFileDialog
            {
                Title = "选择需要查重的 Word 文档",
                Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc",
                Multiselect = true
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            foreach (var f in dlg.FileNames)
            {
                // A path that differs only in letter case, such as a.docx and A.DOCX in the same
                // folder, counts as already listed and is skipped. The count logged below is the
                // number picked in the dialog, skipped paths included.
                if (!_files.Contains(f, StringComparer.OrdinalIgnoreCase)) _files.Add(f);
            }
            RefreshFileGrid();
            Log($"已添加 {dlg.FileNames.Length} 个文件。");
        }

        /// <summary>
        /// Clears the three collections together and redraws both grids. Highlight copies already
        /// written to disk are left where they are.
        /// </summary>
        private void ClearFiles()
        {
            _files.Clear();
            _results.Clear();
            _highlightOutputs.Clear();
            RefreshFileGrid();
            RefreshResultGrid();
            Log("已清空文件列表和结果。");
        }

        /// <summary>
        /// Snapshot of the UI settings taken on the UI thread before any worker task starts, so the
        /// tasks work from this object instead of reading controls.
        /// </summary>
        private CompareOptions GetOptions()
        {
            var options = new CompareOptions
            {
                Mode = rbPairwise.Checked ? CompareMode.PairWise : rbOneToMany.Checked ? CompareMode.OneToMany : CompareMode.SelfCheck,
                IgnoreCase = chkIgnoreCase.Checked,
                IgnorePunctuation = chkIgnorePunctuation.Checked,
                IgnoreWhitespace = chkIgnoreWhitespace.Checked,
                IgnoreNumbers = chkIgnoreNumbers.Checked,
                MinMatchLength = (int)numMinLen.Value
            };
            // Splits on ASCII and full-width commas and semicolons and on line breaks, then trims
            // each part. For example, "有限公司，项目名称;招标编号" yields three entries.
            foreach (var w in txtWhiteList.Text.Split(new[] { ',', '，', ';', '；', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                options.WhiteList.Add(w.Trim());
            }
            return options;
        }

        private async Task StartCompareAsync()
        {
            if (!EnsureAuthorized("开始查重"))
            {
                return;
            }

            if (_files.Count == 0)
            {
                MessageBox.Show("请先添加 doc/docx 文件。");
                return;
            }

            // Old results and the highlight map are cleared before the mode checks, so a run
            // rejected below also leaves the result grid empty.
            _results.Clear();
            _highlightOutputs.Clear();
            RefreshResultGrid();
            var options = GetOptions();
            // Self-check passes with a single file, since only the empty-list check above applies
            // to it; the two multi-file modes need at least two.
            if (options.Mode == CompareMode.PairWise && _files.Count < 2)
            {
                MessageBox.Show("两两比对至少需要添加 2 个文件。");
                return;
            }
            if (options.Mode == CompareMode.OneToMany && _files.Count < 2)
            {
                MessageBox.Show("一对多比对至少需要添加 2 个文件，第一个为 A 文档。");
                return;
            }

            Log("开始读取文档并查重，请稍候...");
            // Disabling add, clear and run keeps _files and _results from being changed, or a
            // second run from starting, while worker tasks enumerate and fill them. The finally
            // block re-enables them even after a failure.
            btnAdd.Enabled = btnClear.Enabled = btnRun.Enabled = false;
            try
            {
                // Every file is read, in list order, before any comparison starts, so docs[i]
                // matches _files[i]. An exception from any single file aborts the whole run into
                // the catch.
                var docs = await Task.Run(() => _files.Select(f => DocxTextReader.Read(f, options)).ToList());

                await Task.Run(() =>
                {
                    if (options.Mode == CompareMode.PairWise)
                    {
                        // n files give n(n−1)/2 results. For example, 4 files give 6, in the order
                        // (0,1), (0,2), (0,3), (1,2), (1,3), (2,3).
                        for (int i = 0; i < docs.Count; i++)
                            for (int j = i + 1; j < docs.Count; j++)
                                _results.Add(DuplicationEngine.Compare(docs[i], docs[j], options));
                    }
                    else if (options.Mode == CompareMode.OneToMany)
                    {
                        // The first added file is A, so n files give n−1 results.
                        var a = docs[0];
                        for (int j = 1; j < docs.Count; j++) _results.Add(DuplicationEngine.Compare(a, docs[j], options));
                    }
                    else
                    {
                        // One result per document, each compared against itself.
                        foreach (var d in docs) _results.Add(DuplicationEngine.SelfCompare(d, options));
                    }
                });

                // After the await, execution is back on the UI thread, so the grid can be rebuilt
                // directly from the finished list.
                RefreshResultGrid();
                Log($"查重完成，共生成 {_results.Count} 条结果。");
                // Highlight failures are caught inside CreateHighlightCopies and only logged, so
                // they never reach the catch below or show the error box.
                if (chkCreateHighlight.Checked)
                {
                    await Task.Run(() => CreateHighlightCopies(options));
                }
            }
            catch (Exception ex)
            {
                Log("错误：" + ex.Message);
                MessageBox.Show(ex.Message, "查重失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnAdd.Enabled = btnClear.Enabled = btnRun.Enabled = true;
            }
        }


        /// <summary>
        /// Collects the text of every segment from every result, keeping repeats, and passes that
        /// same list to DocxHighlighter for each distinct .docx path. Each file therefore receives
        /// segments from all comparisons, not only those involving it. This runs on a worker
        /// thread; Log marshals itself. An exception stops the remaining files and is only logged.
        /// </summary>
        private void CreateHighlightCopies(CompareOptions options)
        {
            try
            {
                var dupTexts = _results
                    .SelectMany(r => r.Segments)
                    .Select(s => s.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .ToList();

                // With no segment text at all, the map stays as empty as StartCompareAsync left
                // it.
                if (dupTexts.Count == 0)
                {
                    Log("没有检测到重复片段，跳过高亮副本生成。");
                    return;
                }

                foreach (var file in _files.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var ext = Path.GetExtension(file);
                    if (!ext.Equals(".docx", StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"{Path.GetFileName(file)} 不是 docx，暂不生成高亮副本。");
                        continue;
                    }

                    var output = DocxHighlighter.HighlightFile(file, dupTexts, options, Log);
                    // Keyed by file name without its folder, which is the form the report
                    // exporters receive.
                    _highlightOutputs[Path.GetFileName(file)] = output;
                }

            }
            catch (Exception ex)
            {
                Log("生成高亮副本失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same sequence as the other exports: authorization, a non-empty results
        /// check, a save dialog, then the exporter inside a try. The user can pick .doc or .html,
        /// and failures are shown but not logged.
        /// </summary>
        private void ExportWordReport()
        {
            if (!EnsureAuthorized("导出Word报告"))
            {
                return;
            }

            if (_results.Count == 0)
            {
                MessageBox.Show("暂无结果可导出。");
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title = "导出 Word 查重报告",
                Filter = "Word 兼容报告 (*.doc)|*.doc|HTML 文件 (*.html)|*.html",
                FileName = "文档查重比对报告.doc"
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                ReportDocumentExporter.ExportWordReport(_results, dlg.FileName, _highlightOutputs);
                Log("Word 报告已导出：" + dlg.FileName);
                MessageBox.Show("Word 报告导出完成。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same sequence as the Word export, with .xls or .html as targets.
        /// </summary>
        private void ExportExcelReport()
        {
            if (!EnsureAuthorized("导出Excel报告"))
            {
                return;
            }

            if (_results.Count == 0)
            {
                MessageBox.Show("暂无结果可导出。");
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title = "导出 Excel 查重报告",
                Filter = "Excel 兼容表格 (*.xls)|*.xls|HTML 文件 (*.html)|*.html",
                FileName = "文档查重比对报告.xls"
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                ReportDocumentExporter.ExportExcelReport(_results, dlg.FileName, _highlightOutputs);
                Log("Excel 报告已导出：" + dlg.FileName);
                MessageBox.Show("Excel 报告导出完成。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Unlike the other exports there is no empty-results check. It combines the text results
        /// and highlight map with the image results and marked outputs cached in
        /// ImageCompareSessionCache, and proceeds even when _results is empty.
        /// </summary>
        private void ExportCombinedReport()
        {
            if (!EnsureAuthorized("综合总报告"))
            {
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title = "导出综合查重总报告",
                Filter = "Word 兼容报告 (*.doc)|*.doc|HTML 文件 (*.html)|*.html",
                FileName = "综合查重总报告.doc"
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                ImageCompareReportExporter.ExportCombinedWordReport(_results, _highlightOutputs, ImageCompareSessionCache.LastResults, ImageCompareSessionCache.LastMarkedOutputs, dlg.FileName);
                Log("综合总报告已导出：" + dlg.FileName);
                MessageBox.Show("综合总报告导出完成。\n\n提示：如果需要图片部分数据，请先执行一次“文档图片查重”。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowSelectedDetails()
        {
            if (!EnsureAuthorized("查看相似片段明细"))
            {
                return;
            }

            if (_results.Count == 0)
            {
                MessageBox.Show("暂无查重结果。");
                return;
            }

            if (gridResults.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选中一条查重结果。");
                return;
            }

            // Reads the stored 1-based number instead of the row position, so a row showing 3
            // opens _results[2] even if a header click has reordered the rows. A blank cell
            // converts to 0, giving −1, which the range check rejects.
            int idx = Convert.ToInt32(gridResults.SelectedRows[0].Cells[0].Value) - 1;
            if (idx < 0 || idx >= _results.Count)
            {
                MessageBox.Show("请选择有效的查重结果。");
                return;
            }

            using var form = new DetailsForm(_results[idx]);
            form.ShowDialog(this);
        }

        /// <summary>
        /// CSV export through ReportExporter, guarded the same way as the Word and Excel exports.
        /// </summary>
        private void ExportReport()
        {
            if (!EnsureAuthorized("导出CSV报告"))
            {
                return;
            }

            if (_results.Count == 0)
            {
                MessageBox.Show("暂无结果可导出。");
                return;
            }
            using var dlg = new SaveFileDialog { Title = "导出查重报告", Filter = "CSV 文件 (*.csv)|*.csv", FileName = "查重报告.csv" };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            try
            {
                ReportExporter.ExportCsv(_results, dlg.FileName);
                Log("报告已导出：" + dlg.FileName);
                MessageBox.Show("导出完成。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Converts the chosen files one by one. Each file has its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        private void ConvertDocFiles()
        {
            if (!EnsureAuthorized("DOC转DOCX"))
            {
                return;
            }

            using var dlg = new OpenFileDialog
            {
                Title = "选择需要转换的 DOC 文件",
                Filter = "Word 97-2003 文档 (*.doc)|*.doc",
                Multiselect = true
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            int ok = 0, fail = 0;
            var msgs = new List<string>();
            foreach (var file in dlg.FileNames)
            {
                try
                {
                    var output = WordFileConverter.ConvertDocToDocx(file, Log);
                    ok++;
                    msgs.Add(Path.GetFileName(file) + " → " + Path.GetFileName(output));
                }
                catch (Exception ex)
                {
                    fail++;
                    msgs.Add(Path.GetFileName(file) + " 转换失败：" + ex.Message);
                    Log(Path.GetFileName(file) + " 转换失败：" + ex.Message);
                }
            }

            // Only the first 10 lines are listed, with "..." added when more exist; 12 files show
            // 10 lines and then "...". Any failure switches the icon to a warning.
            MessageBox.Show(
                $"DOC 转 DOCX 完成。\n成功：{ok} 个\n失败：{fail} 个\n\n" +
                string.Join("\n", msgs.Take(10)) +
                (msgs.Count > 10 ? "\n..." : ""),
                "DOC转DOCX",
                MessageBoxButtons.OK,
                fail == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Follows the same pattern as the conversion, but lists at most 8 lines. .doc files are
        /// passed to CleanDocx as well. The success line comes from result.Message, and the log
        /// shows the output file name.
        /// </summary>
        private void CleanWordInfo()
        {
            if (!EnsureAuthorized("Word信息清理"))
            {
                return;
            }

            using var dlg = new OpenFileDialog
            {
                Title = "选择需要清理信息的 Word 文档",
                Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc",
                Multiselect = true
            };

            if (dlg.ShowDialog() != DialogResult.OK) return;

            int ok = 0, fail = 0;
            var msgs = new List<string>();
            foreach (var file in dlg.FileNames)
            {
                try
                {
                    var result = WordInfoCleaner.CleanDocx(file);
                    ok++;
                    msgs.Add(result.Message);
                    Log("Word信息清理完成：" + Path.GetFileName(result.OutputFile));
                }
                catch (Exception ex)
                {
                    fail++;
                    msgs.Add(Path.GetFileName(file) + " 清理失败：" + ex.Message);
                    Log(Path.GetFileName(file) + " 清理失败：" + ex.Message);
                }
            }

            MessageBox.Show(
                $"Word信息清理完成。\n成功：{ok} 个\n失败：{fail} 个\n\n" +
                string.Join("\n", msgs.Take(8)) +
                (msgs.Count > 8 ? "\n..." : ""),
                "Word信息清理",
                MessageBoxButtons.OK,
                fail == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Builds the license text the same way BuildTitleText does.
        /// </summary>
        private void ShowAbout()
        {
            var licenseText = _licenseInfo == null
                ? "未授权"
                : $"{_licenseInfo.LicenseType}｜{_licenseInfo.Customer}｜到期：{_licenseInfo.ExpireDate:yyyy-MM-dd}";

            MessageBox.Show($"标客查重系统 V2.6.1\n\n版本类型：统一授权中台正式接入安装版\n授权信息：{licenseText}\n\n主要功能：\n1. docx 文字查重\n2. 精准高亮副本\n3. 重复详情查看\n4. CSV / Word / Excel 报告导出\n5. 统一授权中台联网激活与到期提醒\n6. Word信息清理（元数据、批注、修订痕迹）\n7. DOC 自动转换 DOCX\n8. 文档图片查重功能\n\n说明：客户版不包含管理员授权生成器。", "关于软件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowHelp()
        {
            MessageBox.Show(
                "标客查重系统 V2.6.1\n\n" +
                "1. 当前版本先支持 .docx 文件。\n" +
                "2. 两两比对：所有文件互相比对。\n" +
                "3. 一对多：第一个文件作为 A 文档，和后续文件逐个比对。\n" +
                "4. 单文档自查：检查同一文档内部重复内容。\n" +
                "5. 查重字数越小越敏感，默认 8 字。\n" +
                "6. 白名单词会从查重文本中剔除。\n" +
                "7. 重复率公式：重复字数 × 2 ÷（A文档字数 + B文档字数）。\n" +
                "8. 勾选“生成高亮副本”后，会在原文档同目录生成“_查重高亮版.docx”。\n" +
                "9. 当前 V2.6.1 已正式接入统一授权中台：使用 ZENVIRIX_DUPCHECK 授权码联网激活。\n\n" +
                "如授权失效，请联系管理员续期或重新激活。",
                "使用说明",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Rebuilds every row from _files, numbering from 1.
        /// </summary>
        private void RefreshFileGrid()
        {
            gridFiles.Rows.Clear();
            for (int i = 0; i < _files.Count; i++)
            {
                gridFiles.Rows.Add(i + 1, _files[i]);
            }
        }

        private void RefreshResultGrid()
        {
            gridResults.Rows.Clear();
            for (int i = 0; i < _results.Count; i++)
            {
                var r = _results[i];
                // With no segments the detail shows the no-duplicate text; otherwise it shows the
                // segment count and a preview of the first segment. The "P2" format turns a rate
                // of 0.1234 into 12.34%.
                var detail = r.Segments.Count == 0 ? "无明显重复" : $"重复片段 {r.SegmentCount} 处，示例：{Preview(r.Segments[0].Text)}";
                gridResults.Rows.Add(i + 1, r.AFile, r.BFile, r.ALength, r.BLength, r.DuplicateChars, r.DuplicateRate.ToString("P2"), detail);
            }
        }

        /// <summary>
        /// Cuts text longer than 60 characters to its first 60 plus "...": a 75-character segment
        /// shows 60 characters and the ellipsis, while one of exactly 60 is left unchanged. Null or
        /// empty input gives an empty string.
        /// </summary>
        private static string Preview(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > 60 ? text[..60] + "..." : text;
        }

        /// <summary>
        /// From a worker thread, InvokeRequired is true, so the same call is queued on the UI
        /// thread with BeginInvoke and this call returns without waiting. On the UI thread it
        /// appends the message with an HH:mm:ss timestamp.
        /// </summary>
        private void Log(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Log(message)));
                return;
            }
            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }
    }
}
