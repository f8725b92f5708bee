/*
 * Reads three hardware identifiers through WMI: the processor ID, the serial of disk index 0, and
 * the volume serial of the system drive. Each comes back as a trimmed string, or an empty string
 * on failure.
 */
using System.Management;

namespace WordDupCheck;

public static partial class LicenseManager
{
    /// <summary>读取 WMI 属性；WMI 不可用或无此值时返回空串，保证机器码稳定。</summary>
    private static string GetWmiValue(string className, string propertyName, string? condition = null)
    {
        try
        {
            // GetDiskId builds SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0.
            var query = $"SELECT {propertyName} FROM {className}" + (condition == null ? "" : " WHERE " + condition);
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject item in searcher.Get())
            {
                // The first instance with a non-blank value wins, and later instances are ignored.
                var value = item[propertyName]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value)) return value!;
            }
        }
        catch
        {
        }
        return "";
    }

    private static string GetCpuId() => GetWmiValue("Win32_Processor", "ProcessorId");

    private static string GetDiskId() => GetWmiValue("Win32_DiskDrive", "SerialNumber", "Index = 0");

    private static string GetSystemDriveVolumeSerial()
    {
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "";
        // SystemDrive, typically like C:, is quoted into the DeviceID filter. A missing variable
        // returns empty without querying.
        return drive.Length == 0 ? "" : GetWmiValue("Win32_LogicalDisk", "VolumeSerialNumber", $"DeviceID = '{drive}'");
    }
}
