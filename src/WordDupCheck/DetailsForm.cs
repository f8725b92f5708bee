/*
 * Builds a dialog for one comparison result. A summary label gives both documents' lengths, the
 * duplicate character count, the rate and the segment count. Below it is a read-only grid with one
 * row per duplicate segment, and under that a close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WordDupCheck
{
    /// <summary>查看一条查重结果的重复片段明细。</summary>
    public sealed class DetailsForm : Form
    {
        public DetailsForm(CompareResult result)
        {
            Text = "重复详情 - " + result.AFile + " vs " + result.BFile;
            Width = 1000;
            Height = 640;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(245, 245, 247);
            Font = new Font("Segoe UI", 10F);
            AppIconHelper.Apply(this);

            // The layout has three rows: a fixed 96-pixel summary, the grid taking all remaining
            // height, and a fixed 50-pixel button row.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            Controls.Add(root);

            // The rate uses the P2 format, so 0.1234 shows as 12.34% with the current culture's
            // percent formatting.
            var summary = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12, 8, 12, 8),
                ForeColor = Color.FromArgb(28, 28, 30),
                Text = $"A文档：{result.AFile}（{result.ALength} 字）\nB文档：{result.BFile}（{result.BLength} 字）\n" +
                       $"重复字数：{result.DuplicateChars}    重复率：{result.DuplicateRate:P2}    重复片段：{result.SegmentCount} 处"
            };
            root.Controls.Add(summary, 0, 0);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            MainForm.StyleGrid(grid);
            // Wrapping lets long duplicate text grow a row taller instead of being cut off.
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns.Add("Index", "序号");
            grid.Columns.Add("AStart", "A位置");
            grid.Columns.Add("BStart", "B位置");
            grid.Columns.Add("Length", "字数");
            grid.Columns.Add("Text", "重复内容");
            // The other columns keep the default fill weight of 100, so the content column gets
            // 500 of 900 parts, about 56% of the width.
            grid.Columns["Text"].FillWeight = 500;
            for (int i = 0; i < result.Segments.Count; i++)
            {
                var seg = result.Segments[i];
                // Row numbers are 1-based, while the positions come straight from the segment.
                grid.Rows.Add(i + 1, seg.AStart, seg.BStart, seg.Length, seg.Text);
            }
            // With no segments, a single placeholder row puts the message in the content column so
            // the grid is not left blank.
            if (result.Segments.Count == 0)
            {
                grid.Rows.Add("", "", "", "", "无明显重复");
            }
            root.Controls.Add(grid, 0, 1);

            var btnClose = MainForm.MakePrimaryButton("关闭", 0, 0, 100);
            // Anchoring only to the right keeps the button at the cell's right edge and centred
            // vertically.
            btnClose.Anchor = AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.OK;
            root.Controls.Add(btnClose, 0, 2);
            // Enter and Esc both press the same button, and its OK result closes the form when it
            // is shown with ShowDialog.
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }
    }
}
