/*
 * Startup gate: the client-file integrity check must pass, then a valid local license is required,
 * obtained through the license dialog if needed, before the main window opens with the license
 * details.
 */
using System;
using System.Windows.Forms;

namespace WordDupCheck
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            AuthLogger.Info("程序启动，版本 2.6.1，开始执行授权校验。");

            var integrity = IntegrityChecker.CheckClientFiles();
            if (!integrity.IsValid)
            {
                MessageBox.Show(integrity.Message, "程序安全校验失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var initial = LicenseManager.CheckLocalLicense();
            if (!initial.IsValid)
            {
                using var form = new LicenseForm();
                Application.Run(form);
                if (!form.Authorized) return;
                // The license is read again after the dialog so that the reminder and the main
                // window see the newly stored license.
                initial = LicenseManager.CheckLocalLicense();
            }

            // The reminder appears only for a valid license with seven or fewer days left; for
            // example, 7 days warns and 8 does not.
            if (initial.IsValid && initial.RemainingDays <= 7)
            {
                MessageBox.Show($"授权即将到期，剩余 {initial.RemainingDays} 天。\n到期日期：{initial.Info?.ExpireDate:yyyy-MM-dd}", "到期提醒", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            Application.Run(new MainForm(initial.Info));
        }
    }
}
