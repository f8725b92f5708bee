/*
 * Checks at startup that the files next to the executable match a signed manifest.
 * CheckClientFiles reads the manifest from the application base directory and checks its header.
 * It then recomputes an HMAC-SHA256 over the entry lines with Hmac and compares it using
 * FixedEquals. Next it hashes each listed file with Sha256File and compares that against the
 * recorded hash. Every outcome, exceptions included, is returned as an IntegrityCheckResult rather
 * than thrown, and the first failure ends the check.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WordDupCheck
{
    /// <summary>
    /// 客户端完整性校验。
    /// 用于防止客户直接修改 WordDupCheck.exe 后继续使用。
    /// 发布时生成 integrity.dat，放在 WordDupCheck.exe 同目录。
    /// </summary>
    public static class IntegrityChecker
    {
        private const string ManifestFileName = "integrity.dat";
        /// <summary>
        /// Its UTF-8 bytes are the HMAC key, so it must equal the key used when the manifest was
        /// signed, or every manifest fails the signature step.
        /// </summary>
        private static string IntegrityKey => "INTEGRITY_KEY_PLACEHOLDER";

        public static IntegrityCheckResult CheckClientFiles()
        {
            try
            {
                string baseDir = AppContext.BaseDirectory;
                string manifestPath = Path.Combine(baseDir, ManifestFileName);

                // With no manifest at all the result is valid with a development-mode message, so
                // runs straight from a build folder go on.
                if (!File.Exists(manifestPath))
                {
                    return new IntegrityCheckResult
                    {
                        IsValid = true,
                        Message = "未检测到完整性清单，开发运行模式。"
                    };
                }

                // Blank and whitespace-only lines are dropped first, so they count neither toward
                // the signed content nor as file entries.
                string[] lines = File.ReadAllLines(manifestPath, Encoding.UTF8)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                // The first remaining line must start with the header prefix, in any letter case,
                // and at least one entry line must follow it.
                if (lines.Length < 2 || !lines[0].StartsWith("BKINT2|", StringComparison.OrdinalIgnoreCase))
                {
                    return new IntegrityCheckResult
                    {
                        IsValid = false,
                        Message = "完整性清单格式异常。"
                    };
                }

                // The signature is the text after the last '|'; for example, the header
                // 'BKINT2|x|ABC' gives 'ABC'. The header line itself is not part of the signed
                // content.
                string signature = lines[0].Split('|').LastOrDefault() ?? "";
                // 同时兼容用 \n 和 \r\n 拼接后签名的清单。
                string contentLf = string.Join("\n", lines.Skip(1));
                string contentCrLf = string.Join("\r\n", lines.Skip(1));
                // Both joins are hashed so that a manifest signed with either line ending is
                // accepted; neither join adds a trailing separator.
                string calculatedSignature = Hmac(contentLf);
                string legacyCalculatedSignature = Hmac(contentCrLf);

                if (!FixedEquals(signature, calculatedSignature) && !FixedEquals(signature, legacyCalculatedSignature))
                {
                    return new IntegrityCheckResult
                    {
                        IsValid = false,
                        Message = "完整性清单签名校验失败，程序可能被修改。"
                    };
                }

                foreach (string line in lines.Skip(1))
                {
                    int idx = line.IndexOf('=');
                    // Lines without '=', or that start with it such as '=ABC', are skipped here,
                    // although they were still covered by the signature.
                    if (idx <= 0) continue;

                    string relativePath = line.Substring(0, idx).Trim();
                    // The split is at the first '=', so a path cannot itself contain '='.
                    string expectedHash = line[(idx + 1)..].Trim();
                    if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(expectedHash))
                        continue;

                    // Entries are paths relative to the application base directory.
                    string filePath = Path.Combine(baseDir, relativePath);
                    if (!File.Exists(filePath))
                    {
                        return new IntegrityCheckResult
                        {
                            IsValid = false,
                            Message = "程序关键文件缺失：" + relativePath
                        };
                    }

                    string actualHash = Sha256File(filePath);
                    // Convert.ToHexString produces uppercase hex and the comparison is byte by
                    // byte, so an expected hash in lowercase or of a different length fails.
                    if (!FixedEquals(actualHash, expectedHash))
                    {
                        return new IntegrityCheckResult
                        {
                            IsValid = false,
                            Message = "程序关键文件完整性异常：" + relativePath + "\n请重新安装或联系管理员。"
                        };
                    }
                }

                return new IntegrityCheckResult
                {
                    IsValid = true,
                    Message = "程序完整性校验通过。"
                };
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable or locked file, becomes an invalid result
                // that carries the exception message.
                return new IntegrityCheckResult
                {
                    IsValid = false,
                    Message = "程序完整性校验失败：" + ex.Message
                };
            }
        }

        private static string Sha256File(string path)
        {
            using SHA256 sha = SHA256.Create();
            using FileStream fs = File.OpenRead(path);
            byte[] hash = sha.ComputeHash(fs);
            // The 32-byte digest becomes 64 uppercase hex characters.
            return Convert.ToHexString(hash);
        }

        private static string Hmac(string text)
        {
            using HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(IntegrityKey));
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            // The result is uppercase hex, like Sha256File, so it can be compared directly with
            // the header signature.
            return Convert.ToHexString(hmac.ComputeHash(data));
        }

        private static bool FixedEquals(string a, string b)
        {
            // Null counts as empty. FixedTimeEquals returns false at once when the lengths differ;
            // otherwise it compares every byte wherever they differ.
            byte[] x = Encoding.UTF8.GetBytes(a ?? "");
            byte[] y = Encoding.UTF8.GetBytes(b ?? "");
            return CryptographicOperations.FixedTimeEquals(x, y);
        }
    }
}
