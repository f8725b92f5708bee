/*
 * Defines the data shapes that the licensing code passes around. These are license details, a
 * check result returned to the login form, client product and connection settings, a server reply,
 * and a local record that pairs the license code and machine code with server-supplied fields.
 * Only property defaults live here; the types carry no behavior. The reply keeps expiry and server
 * time as text, while LicenseInfo and LocalOnlineLicense hold ExpireDate and LastVerifyAt as
 * DateTime values.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace WordDupCheck
{
    public sealed class LicenseInfo
    {
        public string LicenseCode { get; set; } = "";
        public string ProductCode { get; set; } = "ZENVIRIX_DUPCHECK";
        public string ProductName { get; set; } = "标客查重系统";
        public string Customer { get; set; } = "";
        public string MachineCode { get; set; } = "";
        public string LicenseType { get; set; } = "正式版";
        public DateTime ExpireDate { get; set; }
        public string Signature { get; set; } = "";
        /// <summary>
        /// The default of 7 matches OfflineGraceDays in the other types, so the value agrees
        /// wherever a field is left unset.
        /// </summary>
        public int OfflineGraceDays { get; set; } = 7;
        public DateTime LastVerifyAt { get; set; }
    }

    public sealed class LicenseCheckResult
    {
        /// <summary>
        /// The login form authorizes only on IsValid and shows Message to the user as it is in both
        /// outcomes.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// IsOfflineGrace, Info and RemainingDays add detail beside IsValid; the login form reads
        /// none of them, and Info may be null.
        /// </summary>
        public bool IsOfflineGrace { get; set; }
        public string Message { get; set; } = "";
        public LicenseInfo? Info { get; set; }
        public int RemainingDays { get; set; }
    }

    public sealed class ZenviRixAuthConfig
    {
        public string ApiBase { get; set; } = "http://203.0.113.10:8088/api";
        public string ApiBaseUrl { get; set; } = "";
        public string ProductCode { get; set; } = "ZENVIRIX_DUPCHECK";
        public string ProductName { get; set; } = "标客查重系统";
        /// <summary>
        /// The login form shows this value as the current version, next to ProductCode.
        /// </summary>
        public string ClientVersion { get; set; } = "2.6.1";
        public int TimeoutSeconds { get; set; } = 8;
        public int OfflineGraceDays { get; set; } = 7;
    }

    /// <summary>
    /// String properties start as empty text, so when System.Text.Json deserializes a reply that
    /// lacks a field, that field reads as empty rather than null.
    /// </summary>
    public sealed class ZenviRixAuthResponse
    {
        public bool Ok { get; set; }
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public string MessageZh { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Edition { get; set; } = "";
        public string ExpireDate { get; set; } = "";
        public string ServerTime { get; set; } = "";
        public string Signature { get; set; } = "";
        public int OfflineGraceDays { get; set; } = 7;
        public bool HasUpdate { get; set; }
        public bool ForceUpdate { get; set; }
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }

    /// <summary>
    /// Being internal, this type is visible only inside this assembly. It uses the reply's naming
    /// (CustomerName, Edition), keeps ServerTime as text, and stores ExpireDate as a DateTime.
    /// </summary>
    internal sealed class LocalOnlineLicense
    {
        public string LicenseCode { get; set; } = "";
        public string ProductCode { get; set; } = "ZENVIRIX_DUPCHECK";
        public string ProductName { get; set; } = "标客查重系统";
        public string CustomerName { get; set; } = "";
        public string MachineCode { get; set; } = "";
        public string Edition { get; set; } = "";
        public DateTime ExpireDate { get; set; }
        public int OfflineGraceDays { get; set; } = 7;
        public DateTime LastVerifyAt { get; set; }
        public string Signature { get; set; } = "";
        public string ServerTime { get; set; } = "";
    }
}
