using System.Management;
using System.Net.Http;

using System.Runtime.CompilerServices;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace WordDupCheck;

public static partial class LicenseManager
{
    private const string RegPath = @"Software\ZenviRixDupCheck";

    // 统一授权中台版统一使用 v40，避免既旧多层/旧单层授权文件残留导致程序无法识别新授权。
    private const string LicenseValueName = "UnifiedLicenseDataV40";
    private const string LicenseValueNameLegacy = "LicenseDataV26";
    private const string LastRunValueName = "LastRunDateV40";
    private const string LastRunValueNameLegacy = "LastRunDateV26";

    // 旧离线授权密钥保留，仅兼容 v2.5/旧版本已经生成的旧授权码。
    private static string SecretKey => "OFFLINE_LICENSE_SECRET_PLACEHOLDER";
    private static string LocalStorageKey => "LOCAL_STORAGE_KEY_PLACEHOLDER";

    private static readonly string ProgramDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvirix", "DupCheck");

    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenvirix", "DupCheck");

    private static readonly string LocalAppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvirix", "DupCheck");

    private static readonly string ProgramDataLicensePath = Path.Combine(ProgramDataDir, "license_unified_v40.dat");
    private static readonly string AppDataLicensePath = Path.Combine(AppDataDir, "license_unified_v40.dat");
    private static readonly string LocalAppDataLicensePath = Path.Combine(LocalAppDataDir, "license_unified_v40.dat");
    // 统一授权优先读取 JSON 完整缓存，避免 PowerShell/BOM/旧格式导致无法识别授权。
    private static readonly string AppDataCacheJsonPath = Path.Combine(AppDataDir, "license_cache.json");

    private static readonly string ProgramDataLastRunPath = Path.Combine(ProgramDataDir, "last_run_unified_v40.dat");
    private static readonly string AppDataLastRunPath = Path.Combine(AppDataDir, "last_run_unified_v40.dat");
    private static readonly string LocalAppDataLastRunPath = Path.Combine(LocalAppDataDir, "last_run_unified_v40.dat");

    private static readonly string LegacyProgramDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenviRixSybeZoDupCheck");

    private static readonly string LegacyAppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenviRixSybeZoDupCheck");

    private static readonly string LegacyLocalAppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviRixSybeZoDupCheck");

    // 旧版离线授权仍使用 v2.5.x 的 V26 文件名。
    private static readonly string LegacyProgramDataLicensePath =
        Path.Combine(LegacyProgramDataDir, "license_v26.dat");
    private static readonly string LegacyAppDataLicensePath =
        Path.Combine(LegacyAppDataDir, "license_v26.dat");
    private static readonly string LegacyLocalAppDataLicensePath =
        Path.Combine(LegacyLocalAppDataDir, "license_v26.dat");
    private static readonly string LegacyProgramDataLastRunPath =
        Path.Combine(LegacyProgramDataDir, "last_run_v26.dat");
    private static readonly string LegacyAppDataLastRunPath =
        Path.Combine(LegacyAppDataDir, "last_run_v26.dat");
    private static readonly string LegacyLocalAppDataLastRunPath =
        Path.Combine(LegacyLocalAppDataDir, "last_run_v26.dat");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Only the ProgramData copy is reported, although the license is written to three folders, the
    /// JSON cache and the registry.
    /// </summary>
    public static string GetLicensePath() => ProgramDataLicensePath;

    public static ZenviRixAuthConfig GetConfig()
    {
        var cfg = new ZenviRixAuthConfig();
        try
        {
            var cfgPath = Path.Combine(AppContext.BaseDirectory, "zenvirix_auth_config.json");
            if (File.Exists(cfgPath))
            {
                // Any missing file, read error or parse error keeps the built-in defaults.
                var loaded = JsonSerializer.Deserialize<ZenviRixAuthConfig>(File.ReadAllText(cfgPath, Encoding.UTF8), JsonOptions);
                if (loaded != null) cfg = loaded;
            }
        }
        catch
        {
        }
        // Either ApiBase or ApiBaseUrl in the config fills both properties.
        if (string.IsNullOrWhiteSpace(cfg.ApiBase) && !string.IsNullOrWhiteSpace(cfg.ApiBaseUrl)) cfg.ApiBase = cfg.ApiBaseUrl;
        if (string.IsNullOrWhiteSpace(cfg.ApiBase)) cfg.ApiBase = "http://203.0.113.10:8088/api";
        if (string.IsNullOrWhiteSpace(cfg.ApiBaseUrl)) cfg.ApiBaseUrl = cfg.ApiBase;
        if (string.IsNullOrWhiteSpace(cfg.ProductCode)) cfg.ProductCode = "ZENVIRIX_DUPCHECK";
        // ProductCode is always forced to this value, so the config file cannot change it.
        cfg.ProductCode = "ZENVIRIX_DUPCHECK";
        if (string.IsNullOrWhiteSpace(cfg.ProductName)) cfg.ProductName = "标客查重系统";
        if (string.IsNullOrWhiteSpace(cfg.ClientVersion)) cfg.ClientVersion = "2.6.1";
        if (cfg.TimeoutSeconds <= 0) cfg.TimeoutSeconds = 8;
        if (cfg.OfflineGraceDays <= 0) cfg.OfflineGraceDays = 7;
        return cfg;
    }

    public static string GetMachineCode()
    {
        var raw = string.Join("|",
            Environment.MachineName,
            Environment.UserName,
            GetWmiValue("Win32_ComputerSystemProduct", "UUID"),
            GetWmiValue("Win32_BaseBoard", "SerialNumber"),
            GetWmiValue("Win32_BIOS", "SerialNumber"),
            GetCpuId(),
            GetDiskId(),
            GetSystemDriveVolumeSerial());
        using var sha = SHA256.Create();
        // Input is upper-cased before hashing, so case differences in the collected values do not
        // change the code. The result is 24 hex characters, i.e. the first 12 bytes of the SHA-256
        // digest.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToUpperInvariant()))).Substring(0, 24);
    }



    /// <summary>
    /// Order: date rollback, then server verification of the stored code, then offline grace from
    /// the cached copy.
    /// </summary>
    public static LicenseCheckResult CheckLocalLicense()
    {
        // The rollback check runs before any license is read, so a clock error blocks even a
        // license the server would accept.
        var rollback = CheckDateRollback();
        if (!rollback.IsValid) return rollback;

        var localOnline = ReadOnlineLicenseFromAnyLocation();
        if (localOnline != null && !string.IsNullOrWhiteSpace(localOnline.LicenseCode))
        {
            var online = VerifyOnlineLicense(localOnline.LicenseCode);
            if (online.IsValid)
            {
                // The last-run date is advanced only after a successful check.
                UpdateLastRunDate();
                return online;
            }

            // 只有离线网络异常时才允许宽限；产品不匹配、设备数满、机器码不匹配、已解绑、已过期、已停用等是硬拦截。
            if (IsHardServerReject(online.Message))
            {
                return online;
            }

            // The grace fallback is reached only for non-hard failures, such as no response or an
            // empty body.
            var cached = ValidateCachedOnlineLicense(localOnline, online.Message);
            if (cached.IsValid)
            {
                UpdateLastRunDate();
                return cached;
            }

            // When the cache also fails, the server's message is returned, not the cache's reason.
            return online;
        }

        return new LicenseCheckResult
        {
            IsValid = false,
            Message = "未检测到统一授权中台授权，请输入后台生成的标客查重系统授权码。"
        };
    }

    public static LicenseCheckResult ActivateOnlineLicense(string licenseCode)
    {
        if (string.IsNullOrWhiteSpace(licenseCode))
        {
            return new LicenseCheckResult { IsValid = false, Message = "授权码不能为空。" };
        }

        var cfg = GetConfig();
        AuthLogger.Info($"准备联网激活：ProductCode={cfg.ProductCode}, Version={cfg.ClientVersion}, Machine={GetMachineCode()}, Api={cfg.ApiBase}");
        var payload = new Dictionary<string, string>
        {
            ["licenseCode"] = licenseCode.Trim(),
            ["machineCode"] = GetMachineCode(),
            ["productCode"] = cfg.ProductCode,
            ["clientVersion"] = cfg.ClientVersion,
            ["computerName"] = Environment.MachineName,
            ["windowsUser"] = Environment.UserName
        };

        var api = PostToAuthApi("activate.php", payload, cfg);
        if (api == null)
        {
            return new LicenseCheckResult { IsValid = false, Message = "无法连接授权服务器，请检查网络或 API 地址。" };
        }

        if (!api.Ok)
        {
            return new LicenseCheckResult { IsValid = false, Message = FriendlyApiMessage(api) };
        }

        var local = BuildLocalLicense(licenseCode.Trim(), api, cfg);
        SaveOnlineLicense(local);
        UpdateLastRunDate();
        return BuildSuccessResult(local, "授权激活成功。", false);
    }

    public static LicenseCheckResult VerifyOnlineLicense(string licenseCode)
    {
        if (string.IsNullOrWhiteSpace(licenseCode))
        {
            return new LicenseCheckResult { IsValid = false, Message = "授权码为空。" };
        }

        var cfg = GetConfig();
        AuthLogger.Info($"准备在线校验：ProductCode={cfg.ProductCode}, Version={cfg.ClientVersion}, Machine={GetMachineCode()}, Api={cfg.ApiBase}");
        var payload = new Dictionary<string, string>
        {
            ["licenseCode"] = licenseCode.Trim(),
            ["machineCode"] = GetMachineCode(),
            ["productCode"] = cfg.ProductCode,
            ["clientVersion"] = cfg.ClientVersion,
            ["computerName"] = Environment.MachineName,
            ["windowsUser"] = Environment.UserName
        };

        var api = PostToAuthApi("verify.php", payload, cfg);
        if (api == null)
        {
            return new LicenseCheckResult { IsValid = false, Message = "无法连接授权服务器。" };
        }

        if (!api.Ok)
        {
            return new LicenseCheckResult { IsValid = false, Message = FriendlyApiMessage(api) };
        }

        // A success response flagged ForceUpdate is rejected and not saved. Its message carries a
        // hard key, so the cached license is not used either.
        if (api.ForceUpdate)
        {
            return new LicenseCheckResult { IsValid = false, Message = "当前版本需要强制更新，请下载最新版后继续使用。" };
        }

        var local = BuildLocalLicense(licenseCode.Trim(), api, cfg);
        SaveOnlineLicense(local);
        return BuildSuccessResult(local, "授权校验成功。", false);
    }

    public static ZenviRixAuthResponse? CheckUpdate()
    {
        var cfg = GetConfig();
        var payload = new Dictionary<string, string>
        {
            ["productCode"] = cfg.ProductCode,
            ["clientVersion"] = cfg.ClientVersion,
            ["machineCode"] = GetMachineCode()
        };
        return PostToAuthApi("check_update.php", payload, cfg);
    }

    private static ZenviRixAuthResponse? PostToAuthApi(string endpoint, Dictionary<string, string> payload, ZenviRixAuthConfig cfg)
    {
        try
        {
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(3, cfg.TimeoutSeconds))
            };
            var url = CombineUrl(cfg.ApiBase, endpoint);
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks on the async calls; callers wait up to the timeout.
            using var resp = client.PostAsync(url, content).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            AuthLogger.Info($"授权接口返回：Endpoint={endpoint}, HttpStatus={(int)resp.StatusCode}, Body={TrimForLog(text)}");
            // An empty body is treated the same as a connection failure. The HTTP status is only
            // logged, so a non-success status with a JSON body is still parsed.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return JsonSerializer.Deserialize<ZenviRixAuthResponse>(text, JsonOptions);
        }
        catch (Exception ex)
        {
            AuthLogger.Error("授权接口请求失败：Endpoint=" + endpoint, ex);
            return null;
        }
    }

    private static string CombineUrl(string baseUrl, string endpoint)
    {
        // Slashes are normalised at the join: "x/api/" and "/verify.php" give "x/api/verify.php".
        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        endpoint = (endpoint ?? "").Trim().TrimStart('/');
        return baseUrl + "/" + endpoint;
    }


    private static string TrimForLog(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = text.Replace("\r", " ").Replace("\n", " ");
        // Newlines are flattened so the body stays on one log line, capped at 800 characters plus
        // "...".
        return text.Length > 800 ? text.Substring(0, 800) + "..." : text;
    }

    private static LocalOnlineLicense BuildLocalLicense(string licenseCode, ZenviRixAuthResponse api, ZenviRixAuthConfig cfg)
    {
        // If ExpireDate is missing or unparseable, expire stays default and the stored expiry
        // becomes today. The cached copy then stops passing the next day. Parsing follows the
        // current culture.
        DateTime.TryParse(api.ExpireDate, out var expire);
        // A positive grace value from the server overrides the config value.
        var grace = api.OfflineGraceDays > 0 ? api.OfflineGraceDays : cfg.OfflineGraceDays;
        return new LocalOnlineLicense
        {
            LicenseCode = licenseCode,
            ProductCode = string.IsNullOrWhiteSpace(api.ProductCode) ? cfg.ProductCode : api.ProductCode,
            ProductName = string.IsNullOrWhiteSpace(api.ProductName) ? cfg.ProductName : api.ProductName,
            CustomerName = api.CustomerName,
            MachineCode = GetMachineCode(),
            Edition = string.IsNullOrWhiteSpace(api.Edition) ? "正式版" : api.Edition,
            ExpireDate = expire == default ? DateTime.Today : expire.Date,
            LastVerifyAt = DateTime.Now,
            OfflineGraceDays = grace,
            Signature = api.Signature,
            ServerTime = api.ServerTime
        };
    }

    private static LicenseCheckResult ValidateCachedOnlineLicense(LocalOnlineLicense local, string serverError)
    {
        var cfg = GetConfig();
        if (!string.Equals(local.ProductCode, cfg.ProductCode, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseCheckResult { IsValid = false, Message = "本地授权产品不匹配，请重新激活。" };
        }

        if (!string.Equals(local.MachineCode, GetMachineCode(), StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseCheckResult { IsValid = false, Message = "本地授权机器码不匹配，请重新激活。" };
        }

        // Whole dates are compared, so the expiry day itself still passes, with 0 days remaining.
        if (local.ExpireDate.Date < DateTime.Today)
        {
            return new LicenseCheckResult { IsValid = false, Message = $"授权已到期，到期日期：{local.ExpireDate:yyyy-MM-dd}" };
        }

        var grace = local.OfflineGraceDays > 0 ? local.OfflineGraceDays : cfg.OfflineGraceDays;
        var lastVerify = local.LastVerifyAt == default ? DateTime.MinValue : local.LastVerifyAt;
        // A default LastVerifyAt never qualifies. Otherwise the window is measured in exact time:
        // verified on day D at 10:00 with 7 grace days, it ends on D+7 at 10:00.
        if (lastVerify == DateTime.MinValue || DateTime.Now > lastVerify.AddDays(grace))
        {
            return new LicenseCheckResult { IsValid = false, Message = $"授权服务器暂时无法连接，且离线宽限期已超过 {grace} 天，请联网校验后使用。" };
        }

        var msg = $"授权服务器暂时无法连接，已进入离线宽限模式。上次在线校验：{local.LastVerifyAt:yyyy-MM-dd HH:mm}";
        return BuildSuccessResult(local, msg, true);
    }

    private static LicenseCheckResult BuildSuccessResult(LocalOnlineLicense local, string msg, bool offlineGrace)
    {
        var days = (local.ExpireDate.Date - DateTime.Today).Days;
        return new LicenseCheckResult
        {
            IsValid = true,
            IsOfflineGrace = offlineGrace,
            Message = msg + $" 剩余 {days} 天。",
            RemainingDays = days,
            Info = new LicenseInfo
            {
                LicenseCode = local.LicenseCode,
                ProductCode = local.ProductCode,
                ProductName = local.ProductName,
                Customer = local.CustomerName,
                MachineCode = local.MachineCode,
                ExpireDate = local.ExpireDate,
                LicenseType = local.Edition,
                Signature = local.Signature,
                LastVerifyAt = local.LastVerifyAt,
                OfflineGraceDays = local.OfflineGraceDays
            }
        };
    }

    private static string FriendlyApiMessage(ZenviRixAuthResponse api)
    {
        var msg = string.IsNullOrWhiteSpace(api.MessageZh) ? api.Message : api.MessageZh;
        if (string.IsNullOrWhiteSpace(msg)) msg = "授权失败";
        // The switch keys on the machine code in Message. MessageZh, or Message when that is
        // blank, is used only for codes not listed.
        return api.Message switch
        {
            "product_mismatch" => "当前授权码不适用于标客查重系统，请使用查重系统授权码。",
            "device_limit_exceeded" => "授权设备数量已达上限，请在后台解绑旧设备或增加设备数。",
            "machine_mismatch" => "授权机器码不匹配，请确认是否更换电脑或重新绑定。",
            "device_unbound" => "当前设备已被后台解绑，请重新激活。",
            "disabled" => "授权已被后台停用，请联系管理员。",
            "expired" => string.IsNullOrWhiteSpace(api.ExpireDate) ? "授权已过期，请联系管理员续期。" : $"授权已过期，到期日期：{api.ExpireDate}，请联系管理员续期。",
            "not_found" => "授权码不存在，请确认后台是否已生成该授权。",
            "product_required" => "产品编码不能为空，请检查客户端配置。",
            "invalid_product" => "产品不存在或已停用，请检查后台产品管理。",
            _ => msg
        };
    }

    private static bool IsHardServerReject(string message)
    {
        // An empty message is never a hard reject.
        if (string.IsNullOrWhiteSpace(message)) return false;
        // For example, "device_limit_exceeded" becomes a message containing "设备数量", and
        // ForceUpdate produces one containing "强制更新". Server text passed through unmapped is hard
        // only if it happens to contain a key.
        string[] hardKeys = ["产品不匹配", "设备数量", "机器码不匹配", "已解绑", "已停用", "已过期", "不存在", "产品编码", "产品不存在", "强制更新"];
        return hardKeys.Any(k => message.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    private static void SaveOnlineLicense(LocalOnlineLicense local)
    {
        var json = JsonSerializer.Serialize(local, JsonOptions);
        var encrypted = ProtectText("BKONLINE4:" + json);
        Directory.CreateDirectory(ProgramDataDir);
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(LocalAppDataDir);
        TryWriteAllText(ProgramDataLicensePath, encrypted);
        TryWriteAllText(AppDataLicensePath, encrypted);
        TryWriteAllText(LocalAppDataLicensePath, encrypted);

        // 写一份纯 JSON 完整缓存，避免加密流程在部分系统下异常时仍能本地校验。
        TryWriteAllText(AppDataCacheJsonPath, JsonSerializer.Serialize(local, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
        AuthLogger.Info("本地授权缓存已保存：" + AppDataCacheJsonPath);

        // Unlike the file writes, directory creation and this registry write are not wrapped in
        // try, so their exceptions reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(LicenseValueName, encrypted, RegistryValueKind.String);
    }

    private static LocalOnlineLicense? ReadOnlineLicenseFromAnyLocation()
    {
        // The plain JSON cache is tried first. The encrypted files follow in ProgramData, AppData,
        // LocalAppData order, and the registry comes last.
        var cache = TryReadOnlineLicenseFromJson(AppDataCacheJsonPath);
        if (cache != null) return cache;

        foreach (var path in new[] { ProgramDataLicensePath, AppDataLicensePath, LocalAppDataLicensePath })
        {
            var local = TryReadOnlineLicenseFromFile(path);
            if (local != null) return local;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            var local = DecodeOnlineLicense(key?.GetValue(LicenseValueName)?.ToString());
            if (local != null) return local;
        }
        catch
        {
        }

        return null;
    }

    private static LocalOnlineLicense? TryReadOnlineLicenseFromJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path, Encoding.UTF8);
            return JsonSerializer.Deserialize<LocalOnlineLicense>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static LocalOnlineLicense? TryReadOnlineLicenseFromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path, Encoding.UTF8).Trim();
            return DecodeOnlineLicense(text);
        }
        catch
        {
            return null;
        }
    }

    private static LocalOnlineLicense? DecodeOnlineLicense(string? stored)
    {
        var text = DecodeStoredText(stored);
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The BKONLINE4: prefix separates online-license payloads from legacy offline codes stored
        // in the same files and values.
        if (!text.StartsWith("BKONLINE4:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var json = text.Substring("BKONLINE4:".Length);
        try
        {
            return JsonSerializer.Deserialize<LocalOnlineLicense>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static LicenseCheckResult ValidateLicenseCode(string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return new LicenseCheckResult { IsValid = false, Message = "授权码为空。" };
            }

            var raw = Convert.FromBase64String(code.Trim());
            var json = Encoding.UTF8.GetString(raw);
            var info = JsonSerializer.Deserialize<LicenseInfo>(json, JsonOptions);
            if (info == null)
            {
                return new LicenseCheckResult { IsValid = false, Message = "授权码格式无效。" };
            }

            var sign = info.Signature;
            // The signature is cleared while signing and restored afterwards, mirroring
            // CreateLicenseInfo so both sides sign the same object state.
            info.Signature = "";
            var expected = Sign(info);
            info.Signature = sign;

            // Compares in constant time; strings of different byte lengths are never equal.
            if (!FixedTimeEquals(sign, expected))
            {
                return new LicenseCheckResult { IsValid = false, Message = "授权签名校验失败。" };
            }

            var machine = GetMachineCode();
            if (!string.Equals(info.MachineCode, machine, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseCheckResult { IsValid = false, Message = "授权机器码不匹配。\n当前机器码：" + machine };
            }

            // The date rollback check runs only after the signature and machine code pass.
            var rollback = CheckDateRollback();
            if (!rollback.IsValid) return rollback;

            var today = DateTime.Today;
            if (info.ExpireDate.Date < today)
            {
                return new LicenseCheckResult { IsValid = false, Message = $"授权已到期，到期日期：{info.ExpireDate:yyyy-MM-dd}", Info = info };
            }

            var days = (info.ExpireDate.Date - today).Days;
            return new LicenseCheckResult
            {
                IsValid = true,
                Message = $"旧版离线授权有效，剩余 {days} 天。建议换成统一授权中台授权码。",
                Info = info,
                RemainingDays = days
            };
        }
        catch
        {
            return new LicenseCheckResult { IsValid = false, Message = "旧版离线授权格式无效。当前版本请使用统一授权中台生成的 BKLIC 授权码联网激活。" };
        }
    }

    public static void SaveLegacyLicense(string code)
    {
        // This writes to the same v40 file names as SaveOnlineLicense, replacing the online
        // payload there. DecodeOnlineLicense rejects the result for lacking BKONLINE4:.
        var encrypted = ProtectText(code.Trim());
        Directory.CreateDirectory(ProgramDataDir);
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(LocalAppDataDir);
        TryWriteAllText(ProgramDataLicensePath, encrypted);
        TryWriteAllText(AppDataLicensePath, encrypted);
        TryWriteAllText(LocalAppDataLicensePath, encrypted);

        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(LicenseValueNameLegacy, encrypted, RegistryValueKind.String);
        UpdateLastRunDate();
    }

    private static string? ReadLegacyLicenseCodeFromAnyLocation()
    {
        foreach (var path in new[]
        {
            LegacyProgramDataLicensePath,
            LegacyAppDataLicensePath,
            LegacyLocalAppDataLicensePath,
            Path.Combine(ProgramDataDir, "license_v26.dat"),
            Path.Combine(AppDataDir, "license_v26.dat"),
            Path.Combine(LocalAppDataDir, "license_v26.dat")
        })
        {
            var text = TryReadStoredValueFromFile(path);
            // Values carrying the online prefix are skipped here so an online payload is never
            // taken for a legacy code.
            if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("BKONLINE4:", StringComparison.OrdinalIgnoreCase))
                return text.Trim();
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            foreach (var valueName in new[] { LicenseValueNameLegacy })
            {
                var text = DecodeStoredText(key?.GetValue(valueName)?.ToString());
                if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("BKONLINE4:", StringComparison.OrdinalIgnoreCase))
                    return text.Trim();
            }
        }
        catch
        {
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\ZenviRixSybeZoDupCheck");
            foreach (var valueName in new[] { LicenseValueNameLegacy, "LicenseData" })
            {
                var text = DecodeStoredText(key?.GetValue(valueName)?.ToString());
                // This older key is accepted without the BKONLINE4: prefix check.
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
        }
        catch
        {
        }

        return null;
    }

    public static LicenseInfo CreateLicenseInfo(string customer, string machineCode, DateTime expireDate, string licenseType)
    {
        var info = new LicenseInfo
        {
            Customer = customer.Trim(),
            MachineCode = machineCode.Trim().ToUpperInvariant(),
            ExpireDate = expireDate.Date,
            LicenseType = string.IsNullOrWhiteSpace(licenseType) ? "正式版" : licenseType.Trim()
        };
        info.ProductCode = "LEGACY_OFFLINE";
        info.ProductName = "旧版离线授权";
        info.Signature = "";
        info.Signature = Sign(info);
        return info;
    }

    public static string GenerateLicenseCode(string customer, string machineCode, DateTime expireDate, string licenseType)
    {
        var info = CreateLicenseInfo(customer, machineCode, expireDate, licenseType);
        var json = JsonSerializer.Serialize(info, JsonOptions);
        // The code is Base64 of the signed JSON; ValidateLicenseCode reverses this.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    private static LicenseCheckResult CheckDateRollback()
    {
        var today = DateTime.Today;
        var lastRun = ReadMaxLastRunDate();
        // One day of tolerance. If the latest recorded run is day D, running on D-1 passes but D-2
        // is rejected.
        if (lastRun.HasValue && today < lastRun.Value.Date.AddDays(-1))
        {
            return new LicenseCheckResult
            {
                IsValid = false,
                Message = $"检测到系统日期异常。\n上次使用日期：{lastRun.Value:yyyy-MM-dd}\n当前系统日期：{today:yyyy-MM-dd}\n请恢复正确系统日期后再使用。"
            };
        }
        return new LicenseCheckResult { IsValid = true, Message = "系统日期正常。" };
    }

    private static DateTime? ReadMaxLastRunDate()
    {
        var dates = new List<DateTime>();

        foreach (var path in new[]
        {
            ProgramDataLastRunPath,
            AppDataLastRunPath,
            LocalAppDataLastRunPath,
            LegacyProgramDataLastRunPath,
            LegacyAppDataLastRunPath,
            LegacyLocalAppDataLastRunPath
        })
        {
            TryReadDateFromFile(path, dates);
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            foreach (var valueName in new[] { LastRunValueName, LastRunValueNameLegacy })
            {
                if (DateTime.TryParse(DecodeStoredText(key?.GetValue(valueName)?.ToString()), out var date))
                    dates.Add(date.Date);
            }
        }
        catch
        {
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\ZenviRixSybeZoDupCheck");
            foreach (var valueName in new[] { LastRunValueNameLegacy, "LastRunDate" })
            {
                if (DateTime.TryParse(DecodeStoredText(key?.GetValue(valueName)?.ToString()), out var date))
                    dates.Add(date.Date);
            }
        }
        catch
        {
        }

        // The latest date across every file and registry value wins. One future date in any
        // location blocks all checks until the clock passes it.
        return dates.Count == 0 ? null : dates.Max();
    }

    private static void TryReadDateFromFile(string path, List<DateTime> dates)
    {
        try
        {
            if (!File.Exists(path)) return;
            var text = DecodeStoredText(File.ReadAllText(path, Encoding.UTF8).Trim());
            if (DateTime.TryParse(text, out var date))
                dates.Add(date.Date);
        }
        catch
        {
        }
    }

    private static void UpdateLastRunDate()
    {
        // The date is stored as yyyy-MM-dd and read back with DateTime.TryParse.
        var encrypted = ProtectText(DateTime.Today.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(ProgramDataDir);
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(LocalAppDataDir);
        TryWriteAllText(ProgramDataLastRunPath, encrypted);
        TryWriteAllText(AppDataLastRunPath, encrypted);
        TryWriteAllText(LocalAppDataLastRunPath, encrypted);
        using var key = Registry.CurrentUser.CreateSubKey(RegPath);
        key?.SetValue(LastRunValueName, encrypted, RegistryValueKind.String);
    }

    private static string Sign(LicenseInfo info)
    {
        // Only these four fields are signed. ProductCode, ProductName and Signature are not part
        // of the text.
        var text = $"{info.Customer}|{info.MachineCode}|{info.ExpireDate:yyyy-MM-dd}|{info.LicenseType}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var x = Encoding.UTF8.GetBytes(a ?? "");
        var y = Encoding.UTF8.GetBytes(b ?? "");
        return CryptographicOperations.FixedTimeEquals(x, y);
    }

    private static string ProtectText(string plain)
    {
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(16);
        // 120000 PBKDF2 iterations run on every protect and decode, so each stored value read or
        // written pays this cost.
        using var derive = new Rfc2898DeriveBytes(BuildStoragePassword(), salt, 120000, HashAlgorithmName.SHA256);
        var key = derive.GetBytes(32);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        using var hmac = new HMACSHA256(key);
        var mac = hmac.ComputeHash(Combine(salt, iv, cipher));
        // Output layout is salt|iv|cipher|mac after the BKSEC2: prefix. DecodeStoredText slices by
        // these fixed offsets, so the order must not change.
        return "BKSEC2:" + Convert.ToBase64String(Combine(salt, iv, cipher, mac));
    }

    private static string? DecodeStoredText(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        stored = stored.Trim();
        // Values without the BKSEC2: prefix are returned as-is, so plain legacy values still read.
        if (!stored.StartsWith("BKSEC2:", StringComparison.OrdinalIgnoreCase))
        {
            return stored;
        }

        try
        {
            var raw = Convert.FromBase64String(stored.Substring("BKSEC2:".Length));
            // A valid blob holds a 16-byte salt, a 16-byte IV, the ciphertext and a 32-byte MAC,
            // so anything under 64 bytes cannot be split. At exactly 64 the cipher slice is empty;
            // decryption then throws and the catch returns null.
            if (raw.Length < 64) return null;
            var salt = raw[..16];
            var iv = raw[16..32];
            var cipher = raw[32..^32];
            var mac = raw[^32..];
            using var derive = new Rfc2898DeriveBytes(BuildStoragePassword(), salt, 120000, HashAlgorithmName.SHA256);
            var key = derive.GetBytes(32);
            using var hmac = new HMACSHA256(key);
            var expected = hmac.ComputeHash(Combine(salt, iv, cipher));
            // The MAC is checked before decrypting, and the same derived key serves both AES and
            // HMAC. Any tampered or truncated value yields null rather than garbled text.
            if (!CryptographicOperations.FixedTimeEquals(mac, expected)) return null;
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var dec = aes.CreateDecryptor();
            var plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    private static string? TryReadStoredValueFromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path, Encoding.UTF8).Trim();
            return DecodeStoredText(text);
        }
        catch
        {
            return null;
        }
    }

    private static void TryWriteAllText(string path, string content)
    {
        try { File.WriteAllText(path, content, Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// The password includes GetMachineCode, which mixes in Environment.UserName. A BKSEC2 value
    /// written under one Windows user or machine decodes to null for another, even in the shared
    /// ProgramData folder.
    /// </summary>
    private static string BuildStoragePassword()
    {
        return LocalStorageKey + "|" + GetMachineCode() + "|" + Environment.MachineName;
    }

    private static byte[] Combine(params byte[][] arrays)
    {
        // Arrays are copied in argument order, which defines the MAC input and the stored layout.
        var total = arrays.Sum(a => a.Length);
        var result = new byte[total];
        int offset = 0;
        foreach (var a in arrays)
        {
            Buffer.BlockCopy(a, 0, result, offset, a.Length);
            offset += a.Length;
        }
        return result;
    }

}
