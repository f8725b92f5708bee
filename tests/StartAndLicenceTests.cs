/*
 * Tests for the client file integrity check and the licence gate. The gate tests run against a
 * local licence server on port 8088 that refuses activation. The fixture starts that server only
 * when nothing already listens there.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace WordDupCheck.Tests;

public class StartTests
{
    [Fact]
    public void IntegrityCheck_PassesWithoutManifest_RefusesMalformedOrWronglySigned()
    {
        // The manifest sits in the test output folder and is deleted in finally so other tests see
        // no manifest.
        string manifest = Path.Combine(AppContext.BaseDirectory, "integrity.dat");
        try
        {
            File.Delete(manifest);
            // Having no manifest at all counts as valid.
            Assert.True(IntegrityChecker.CheckClientFiles().IsValid);

            File.WriteAllText(manifest, "not a manifest");
            var malformed = IntegrityChecker.CheckClientFiles();
            Assert.False(malformed.IsValid);
            Assert.Equal("完整性清单格式异常。", malformed.Message);

            // A line in the expected shape with a 64-character signature that does not verify.
            File.WriteAllText(manifest, "BKINT2|" + new string('A', 64) + "\nWordDupCheck.exe=00");
            var forged = IntegrityChecker.CheckClientFiles();
            Assert.False(forged.IsValid);
            Assert.Contains("签名校验失败", forged.Message);
        }
        finally
        {
            File.Delete(manifest);
        }
    }
}

/// <summary>Starts stubs/license_server.py (the refusing licence-server stand-in) unless it already listens.</summary>
public sealed class LicenceServerStub : IDisposable
{
    /// <summary>
    /// Stays null when a server was already listening, so Dispose leaves that process alone.
    /// </summary>
    private readonly Process? _process;

    public LicenceServerStub()
    {
        if (IsListening()) return;
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "license_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!;
        // Needs python3 on the PATH.
        _process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "license_server.py") + "\"") { UseShellExecute = false });
        // Waits up to 100 × 100 ms, about 10 seconds, for the port to accept connections.
        for (int i = 0; i < 100 && !IsListening(); i++) Thread.Sleep(100);
    }

    private static bool IsListening()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", 8088);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Kill errors, such as a process that already exited, are ignored.
        try { _process?.Kill(); } catch { }
    }
}

/// <summary>
/// One server instance is shared by all tests in the class.
/// </summary>
public class LicenceGateTests : IClassFixture<LicenceServerStub>
{
    [Fact]
    public void Gate_WithoutLocalLicence_IsRefused_AndServerRefusalGrantsNothing()
    {
        var none = LicenseManager.CheckLocalLicense();
        Assert.False(none.IsValid);
        Assert.Equal("未检测到统一授权中台授权，请输入后台生成的标客查重系统授权码。", none.Message);

        var refused = LicenseManager.ActivateOnlineLicense("BKLIC-TEST-0001");
        Assert.False(refused.IsValid);
        Assert.Equal("授权码不存在，请确认后台是否已生成该授权。", refused.Message);
        // A refused activation must not leave a local licence behind.
        Assert.False(LicenseManager.CheckLocalLicense().IsValid);
    }

    [Fact]
    public void Gate_RefusesEmptyCode_AndMadeUpOfflineCodes()
    {
        // A whitespace-only code is refused with the empty-code message.
        Assert.Equal("授权码不能为空。", LicenseManager.ActivateOnlineLicense("  ").Message);

        // A Base64 JSON offline code with this machine's code but a made-up signature, which must
        // fail at the signature check.
        string json = "{\"Customer\":\"某公司\",\"MachineCode\":\"" + LicenseManager.GetMachineCode() +
                      "\",\"ExpireDate\":\"2099-01-01\",\"LicenseType\":\"正式版\",\"Signature\":\"00FF\"}";
        var forged = LicenseManager.ValidateLicenseCode(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
        Assert.False(forged.IsValid);
        Assert.Equal("授权签名校验失败。", forged.Message);
        Assert.False(LicenseManager.ValidateLicenseCode("BKLIC-TEST-0001").IsValid);
    }
}
