/*
 * Shows a fixed-size dialog where the user copies this machine's code, pastes a license code, and
 * then either activates it online or re-checks the license already stored. Both paths go through
 * LicenseManager and show the result's message in the status label and in a message box. Only a
 * valid result sets Authorized and closes the form. The exit button closes it with Authorized left
 * false, so the caller reads that property once the dialog has ended.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WordDupCheck
{
    public sealed class LicenseForm : Form
    {
        private readonly TextBox txtMachine = new TextBox();
        private readonly TextBox txtLicense = new TextBox();
        private readonly Label lblStatus = new Label();
        private readonly Label lblApi = new Label();
        /// <summary>
        /// The private setter means only this form's two success paths can change it.
        /// </summary>
        public bool Authorized { get; private set; }

        public LicenseForm()
        {
            Text = "标客查重系统 V2.6.1 授权登录";
            Width = 780;
            Height = 500;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AppIconHelper.Apply(this);
            // BuildUi runs after the window properties are set. All controls use absolute pixel
            // positions sized for the 780 by 500 window.
            BuildUi();
        }

        private void BuildUi()
        {
            // The config is read once, here, only to fill in the product code and version shown
            // under the title.
            var config = LicenseManager.GetConfig();

            var title = new Label
            {
                Text = "标客查重系统 V2.6.1 授权登录",
                Left = 30,
                Top = 25,
                Width = 700,
                Height = 36,
                Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(title);

            lblApi.Left = 40;
            lblApi.Top = 64;
            lblApi.Width = 680;
            lblApi.Height = 24;
            lblApi.ForeColor = Color.DimGray;
            lblApi.Text = "产品编码：" + config.ProductCode + "    当前版本：" + config.ClientVersion;
            lblApi.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(lblApi);

            Label l1 = new Label { Text = "本机机器码：", Left = 40, Top = 108, Width = 120, Height = 28 };
            Controls.Add(l1);
            txtMachine.Left = 160;
            txtMachine.Top = 104;
            txtMachine.Width = 430;
            txtMachine.Height = 30;
            txtMachine.ReadOnly = true;
            // The machine code is read once when the form is built and the box is read-only, so
            // what the user copies is exactly what LicenseManager reported.
            txtMachine.Text = LicenseManager.GetMachineCode();
            Controls.Add(txtMachine);

            Button btnCopy = new Button { Text = "复制机器码", Left = 605, Top = 102, Width = 115, Height = 34 };
            btnCopy.Click += (_, _) =>
            {
                Clipboard.SetText(txtMachine.Text);
                lblStatus.Text = "机器码已复制。请在统一授权中台生成查重系统授权码。";
            };
            Controls.Add(btnCopy);

            Label l2 = new Label { Text = "授权码：", Left = 40, Top = 158, Width = 120, Height = 28 };
            Controls.Add(l2);
            txtLicense.Left = 160;
            txtLicense.Top = 154;
            txtLicense.Width = 560;
            // The license box spans Top 154 to 294, which leaves a 24-pixel gap above the button
            // row at 318; the status label sits below it, from 380 to 438.
            txtLicense.Height = 140;
            txtLicense.Multiline = true;
            txtLicense.ScrollBars = ScrollBars.Vertical;
            txtLicense.PlaceholderText = "请输入后台生成的“标客查重系统 / ZENVIRIX_DUPCHECK”授权码（BKLIC-XXXX-XXXX）";
            Controls.Add(txtLicense);

            Button btnActivate = new Button { Text = "联网激活并登录", Left = 160, Top = 318, Width = 160, Height = 38 };
            btnActivate.Click += async (_, _) =>
            {
                // The async handler awaits activation, so the status and enabled-state updates run
                // back on the UI thread after the background work.
                await ActivateOnlineAsync();
            };
            Controls.Add(btnActivate);

            Button btnVerify = new Button { Text = "重新校验授权", Left = 340, Top = 318, Width = 140, Height = 38 };
            btnVerify.Click += (_, _) =>
            {
                VerifyCurrentLicense();
            };
            Controls.Add(btnVerify);

            Button btnExit = new Button { Text = "退出", Left = 500, Top = 318, Width = 110, Height = 38 };
            // Closing here leaves Authorized false, which the caller treats as not authorized.
            btnExit.Click += (_, _) => Close();
            Controls.Add(btnExit);

            lblStatus.Left = 40;
            lblStatus.Top = 380;
            lblStatus.Width = 690;
            lblStatus.Height = 58;
            lblStatus.ForeColor = Color.DarkRed;
            lblStatus.Text = "请复制机器码，在标客统一授权中台为“标客查重系统”生成授权码，然后粘贴授权码激活。";
            Controls.Add(lblStatus);
        }

        private async Task ActivateOnlineAsync()
        {
            // Whitespace around a pasted code is trimmed before the code is checked and sent.
            string code = txtLicense.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                lblStatus.Text = "请输入授权码。";
                MessageBox.Show("请输入后台生成的查重系统授权码。", "授权提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            lblStatus.Text = "正在连接统一授权中台，请稍候...";
            // Disabling the whole form blocks repeat clicks and edits while the request runs.
            Enabled = false;
            // Task.Run keeps the blocking activation call off the UI thread. The await resumes on
            // the WinForms UI context, so the lines below may touch controls directly.
            LicenseCheckResult result = await Task.Run(() => LicenseManager.ActivateOnlineLicense(code));
            Enabled = true;

            if (!result.IsValid)
            {
                // On failure the form stays open showing the returned message, so the user can
                // correct the code and try again.
                lblStatus.Text = result.Message;
                MessageBox.Show(result.Message, "授权失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Authorized = true;
            lblStatus.Text = result.Message;
            MessageBox.Show("授权激活成功。", "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        private void VerifyCurrentLicense()
        {
            // Checks the license already stored rather than the text in the license box; it runs
            // synchronously on the UI thread.
            LicenseCheckResult result = LicenseManager.CheckLocalLicense();
            lblStatus.Text = result.Message;
            // The caption and icon follow IsValid, so one message box serves both outcomes.
            MessageBox.Show(result.Message, result.IsValid ? "授权校验成功" : "授权校验失败", MessageBoxButtons.OK, result.IsValid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (result.IsValid)
            {
                Authorized = true;
                Close();
            }
        }
    }
}
