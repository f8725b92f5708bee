/*
 * A window where the user collects Word documents, runs image duplicate checking on a background
 * task, browses matching image pairs with previews, and writes marked copies and an HTML-based
 * report. _files is the editable list. StartCheckAsync snapshots it, extracts each document's
 * images, compares them all, and on success replaces _checkedFiles, _images and _results together,
 * resets _marked and pushes the set into ImageCompareSessionCache. Marking and export then work on
 * that last completed run, not on the current list. _cts exists only while a run is in progress,
 * and both Stop and closing the window cancel it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WordDupCheck
{
    /// <summary>文档图片查重：提取、比对、预览定位、标记副本与图片报告。</summary>
    public sealed class DocumentImageCheckForm : Form
    {
        /// <summary>
        /// Paths the user has added, without case-insensitive duplicates. It can change after a
        /// run, so marking uses _checkedFiles instead.
        /// </summary>
        private readonly List<string> _files = new();
        /// <summary>
        /// Snapshot of the file list from the last successful run, kept in step with _results and
        /// _images.
        /// </summary>
        private List<string> _checkedFiles = new();
        /// <summary>
        /// Refilled in place on each successful run; RefreshResultGrid stores these objects in each
        /// row's Tag.
        /// </summary>
        private readonly List<DocumentImageDuplicateResult> _results = new();
        /// <summary>
        /// Extracted images per document path, ignoring case. ShowImage looks up a result's
        /// document here to find the picture bytes.
        /// </summary>
        private Dictionary<string, List<DocumentImageItem>> _images = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outputs of the last marking. It is reset to empty on each new run so the report never
        /// lists copies made from older results.
        /// </summary>
        private List<MarkedDocumentOutput> _marked = new();
        /// <summary>
        /// Non-null only between the start of a run and its finally block.
        /// </summary>
        private CancellationTokenSource? _cts;

        private DataGridView gridFiles = null!;
        private DataGridView gridResults = null!;
        private NumericUpDown numThreshold = null!;
        private CheckBox chkPreciseWordPage = null!;
        private ProgressBar progress = null!;
        private Label lblStatus = null!;
        private Button btnStart = null!;
        private Button btnStop = null!;
        private PictureBox picA = null!;
        private PictureBox picB = null!;
        private Label lblA = null!;
        private Label lblB = null!;

        public DocumentImageCheckForm()
        {
            Text = "文档图片查重";
            Width = 1280;
            Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(245, 245, 247);
            Font = new Font("Segoe UI", 10F);
            AppIconHelper.Apply(this);
            BuildUi();
            // Cancelling on close lets the background loop stop. ReportProgress also skips updates
            // once the form is disposed.
            FormClosing += (_, _) => _cts?.Cancel();
        }

        private void BuildUi()
        {
            // Fixed 104 px toolbar row, then 20/40/40 percent for the file list, the result grid
            // and the preview area.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            Controls.Add(root);

            var options = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };
            root.Controls.Add(options, 0, 0);

            var btnAdd = MainForm.MakePrimaryButton("添加文件", 10, 10, 100);
            btnAdd.Click += (_, _) => AddFiles();
            var btnClear = MainForm.MakeSecondaryButton("清空列表", 120, 10, 100);
            btnClear.Click += (_, _) => ClearFiles();
            var lblThreshold = new Label { Text = "相似度阈值(%)：", Left = 232, Top = 17, Width = 112 };
            // Percent between 50 and 100. StartCheckAsync divides it by 100, so the default 82
            // becomes 0.82.
            numThreshold = new NumericUpDown { Left = 346, Top = 13, Width = 64, Minimum = 50, Maximum = 100, Value = 82 };
            chkPreciseWordPage = new CheckBox { Text = "精确页码（需 Microsoft Word）", Left = 424, Top = 14, Width = 240 };
            btnStart = MainForm.MakePrimaryButton("开始图片查重", 676, 10, 120);
            // btnStart is disabled for the whole run, so a second click cannot start an
            // overlapping check.
            btnStart.Click += async (_, _) => await StartCheckAsync();
            btnStop = MainForm.MakeSecondaryButton("终止", 806, 10, 80);
            btnStop.Enabled = false;
            btnStop.Click += (_, _) => _cts?.Cancel();
            var btnMark = MainForm.MakeSecondaryButton("生成图片标记副本", 896, 10, 150);
            btnMark.Click += (_, _) => CreateMarkedCopies();
            var btnExport = MainForm.MakeSecondaryButton("导出图片报告", 1056, 10, 130);
            btnExport.Click += (_, _) => ExportReport();
            progress = new ProgressBar { Left = 10, Top = 56, Width = 420, Height = 22, Minimum = 0, Maximum = 100 };
            lblStatus = new Label { Left = 444, Top = 58, Width = 760, Height = 24, ForeColor = Color.DimGray, Text = "请添加至少 2 个 doc/docx 文档后开始图片查重。" };
            options.Controls.AddRange(new Control[] { btnAdd, btnClear, lblThreshold, numThreshold, chkPreciseWordPage, btnStart, btnStop, btnMark, btnExport, progress, lblStatus });

            gridFiles = MakeGrid();
            gridFiles.Columns.Add("Index", "序号");
            gridFiles.Columns.Add("Path", "已添加文档");
            root.Controls.Add(gridFiles, 0, 1);

            gridResults = MakeGrid();
            // The header order must match the value order passed to Rows.Add in RefreshResultGrid.
            foreach (var h in new[] { "A文档", "A图片序号", "A位置", "A布局", "A可见性", "B文档", "B图片序号", "B位置", "B布局", "B可见性", "图片重复率", "判断" })
            {
                gridResults.Columns.Add(h, h);
            }
            gridResults.SelectionChanged += (_, _) => ShowSelectedPair();
            root.Controls.Add(gridResults, 0, 2);

            var details = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2, BackColor = Color.White };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The bottom row holds the two caption labels under the pictures at a fixed 70 px.
            details.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            picA = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            picB = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            lblA = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(44, 44, 46), Text = "选中一条结果，在此预览 A 图片及其定位。" };
            lblB = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(44, 44, 46), Text = "选中一条结果，在此预览 B 图片及其定位。" };
            details.Controls.Add(picA, 0, 0);
            details.Controls.Add(picB, 1, 0);
            details.Controls.Add(lblA, 0, 1);
            details.Controls.Add(lblB, 1, 1);
            root.Controls.Add(details, 0, 3);
        }

        private static DataGridView MakeGrid()
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            MainForm.StyleGrid(grid);
            return grid;
        }

        private void AddFiles()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "选择需要图片查重的 Word 文档",
                Filter = "Word 文档 (*.docx;*.doc)|*.docx;*.doc",
                Multiselect = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            foreach (var f in dlg.FileNames)
            {
                // Re-adding a path in different letter case is skipped. New files are appended in
                // the dialog's order.
                if (!_files.Contains(f, StringComparer.OrdinalIgnoreCase)) _files.Add(f);
            }
            RefreshFileGrid();
        }

        private void ClearFiles()
        {
            // Only the input list is cleared. Results, images and marked copies of the last run
            // stay usable for preview, marking and export.
            _files.Clear();
            RefreshFileGrid();
            lblStatus.Text = "已清空文档列表。";
        }

        private async Task StartCheckAsync()
        {
            if (_files.Count == 0)
            {
                MessageBox.Show("请先添加 doc/docx 文件。");
                return;
            }
            // A single document is refused because images inside one document are not compared
            // with each other.
            if (_files.Count < 2)
            {
                MessageBox.Show("图片查重至少需要 2 个文档（同一文档内部的图片不互相比对）。");
                return;
            }

            // Copy so that adding or clearing files during the run does not affect the worker.
            var files = _files.ToList();
            double threshold = (double)numThreshold.Value / 100.0;
            bool precise = chkPreciseWordPage.Checked;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            progress.Value = 0;

            try
            {
                // Filled on the worker thread and published to _images only after success, so a
                // cancelled or failed run leaves the previous results in place.
                var images = new Dictionary<string, List<DocumentImageItem>>(StringComparer.OrdinalIgnoreCase);
                var results = await Task.Run(() =>
                {
                    var all = new List<DocumentImageItem>();
                    for (int i = 0; i < files.Count; i++)
                    {
                        // Extraction takes the first half of the bar: with 4 files, i = 2 reports
                        // 2*50/4 = 25%.
                        ReportProgress(i * 50 / files.Count, $"正在提取图片（{i + 1}/{files.Count}）：{Path.GetFileName(files[i])}");
                        images[files[i]] = DocumentImageChecker.ExtractImages(files[i], precise, token);
                        all.AddRange(images[files[i]]);
                    }
                    ReportProgress(50, $"已提取 {all.Count} 张图片，正在比对...");
                    // Comparison percentages 0–100 map onto 50–100: pct 40 reports 50 + 20 = 70%.
                    return DocumentImageChecker.CompareExtractedImages(all, threshold, token, pct => ReportProgress(50 + pct / 2, $"正在比对图片... {pct}%"));
                }, token);

                // Runs on the UI thread after the await. All result state is replaced together so
                // the grid, preview, marking and export agree.
                _checkedFiles = files;
                _images = images;
                _marked = new List<MarkedDocumentOutput>();
                _results.Clear();
                _results.AddRange(results);
                // The cache receives the empty marked list, so a combined report never pairs new
                // results with old copies.
                ImageCompareSessionCache.Update(_checkedFiles, _results, _marked);
                RefreshResultGrid();
                progress.Value = 100;
                lblStatus.Text = $"图片查重完成：{files.Count} 个文档，{images.Values.Sum(x => x.Count)} 张图片，发现 {_results.Count} 组重复/相似图片。";
                if (_results.Count == 0)
                {
                    MessageBox.Show("未发现重复或相似图片。", "图片查重", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "图片查重已终止。";
                MessageBox.Show("图片查重已终止。", "图片查重", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "图片查重失败：" + ex.Message;
                MessageBox.Show(ex.Message, "图片查重失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Nulling the source turns later Stop clicks and window closing into no-ops
                // through the ?. calls.
                _cts.Dispose();
                _cts = null;
                btnStart.Enabled = true;
                btnStop.Enabled = false;
            }
        }

        /// <summary>
        /// Called from the worker thread. BeginInvoke queues the update on the UI thread without
        /// waiting for it, and the value is clamped to 0–100 for the progress bar.
        /// </summary>
        private void ReportProgress(int percent, string status)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                progress.Value = Math.Max(0, Math.Min(100, percent));
                lblStatus.Text = status;
            }));
        }

        /// <summary>
        /// Runs synchronously on the UI thread under a wait cursor. It passes the already extracted
        /// _images so the checker has each document's images from the last run.
        /// </summary>
        private void CreateMarkedCopies()
        {
            if (_results.Count == 0)
            {
                MessageBox.Show("暂无图片查重结果，无法生成标记副本。");
                return;
            }

            using var dlg = new FolderBrowserDialog { Description = "选择图片标记副本的保存文件夹" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                _marked = DocumentImageChecker.CreateMarkedCopies(_checkedFiles, _results, dlg.SelectedPath, _images);
                // Updating the session cache lets the combined report list the new copies.
                ImageCompareSessionCache.Update(_checkedFiles, _results, _marked);
                lblStatus.Text = $"已生成 {_marked.Count} 个图片标记副本：{dlg.SelectedPath}";
                MessageBox.Show($"已生成 {_marked.Count} 个图片标记副本。\n\n" +
                    string.Join("\n", _marked.Select(m => $"{Path.GetFileName(m.OutputPath)}（标记 {m.MarkedImageCount} 张）")),
                    "图片标记副本", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "生成标记副本失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void ExportReport()
        {
            if (_results.Count == 0)
            {
                MessageBox.Show("暂无图片查重结果可导出。");
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Title = "导出图片查重报告",
                Filter = "Word 兼容报告 (*.doc)|*.doc|HTML 文件 (*.html)|*.html",
                FileName = "图片查重报告.doc"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                ImageCompareReportExporter.ExportImageWordReport(_results, dlg.FileName, _marked);
                lblStatus.Text = "图片报告已导出：" + dlg.FileName;
                MessageBox.Show("图片报告导出完成。");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RefreshFileGrid()
        {
            gridFiles.Rows.Clear();
            for (int i = 0; i < _files.Count; i++)
            {
                // The sequence number is 1-based.
                gridFiles.Rows.Add(i + 1, _files[i]);
            }
        }

        private void RefreshResultGrid()
        {
            gridResults.Rows.Clear();
            foreach (var r in _results)
            {
                int row = gridResults.Rows.Add(Path.GetFileName(r.ADocument), r.AImageIndex, r.ALocationDisplay, r.ALayoutType, r.AVisibility,
                    Path.GetFileName(r.BDocument), r.BImageIndex, r.BLocationDisplay, r.BLayoutType, r.BVisibility,
                    r.FinalSimilarity.ToString("P1"), r.Conclusion);
                // The Tag keeps the result object so ShowSelectedPair can read it back without
                // parsing cell text.
                gridResults.Rows[row].Tag = r;
            }
            // Refreshes the preview after refilling. With no rows, both pictures and labels are
            // cleared.
            ShowSelectedPair();
        }

        private void ShowSelectedPair()
        {
            // With no selected row, null flows through and ShowImage only clears. The index
            // fallback 0 is never used, because a null document returns early.
            var r = gridResults.SelectedRows.Count == 0 ? null : gridResults.SelectedRows[0].Tag as DocumentImageDuplicateResult;
            ShowImage(picA, lblA, r?.ADocument, r?.AImageIndex ?? 0);
            ShowImage(picB, lblB, r?.BDocument, r?.BImageIndex ?? 0);
        }

        private void ShowImage(PictureBox box, Label label, string? document, int imageIndex)
        {
            // The previous image is detached first, then disposed, so its GDI+ resources are
            // released before a new one is loaded.
            var old = box.Image;
            box.Image = null;
            old?.Dispose();
            label.Text = "";
            if (document == null || !_images.TryGetValue(document, out var images)) return;

            var item = images.FirstOrDefault(x => x.ImageIndex == imageIndex);
            if (item == null) return;
            try
            {
                // The MemoryStream is left open because GDI+ needs the source stream for as long
                // as the Image lives.
                box.Image = Image.FromStream(new MemoryStream(item.Bytes));
            }
            catch
            {
                // Bytes GDI+ cannot decode leave the picture empty, but the caption below is still
                // filled in.
                box.Image = null;
            }
            label.Text = $"{Path.GetFileName(document)}  图片 {item.ImageIndex}｜{item.LocationDisplay}｜{item.LayoutType}｜{item.Visibility}\n附近文字：{item.AnchorText}";
        }
    }
}
