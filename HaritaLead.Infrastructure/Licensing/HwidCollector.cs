/*
 * Builds a machine fingerprint from the registry MachineGuid and the first usable WMI values for
 * processor id, baseboard serial and disk serial, plus the processor count. It hashes that string
 * with SHA-256 and returns only codes cut from the hash. Off Windows every source reads as null
 * and takes its placeholder, so the fingerprint then depends only on the processor count.
 * ComputeServerHwidHash is separate from Collect: it binds a supplied raw value to an app code.
 */
using System.Security.Cryptography;
using System.Text;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using Microsoft.Win32;

namespace HaritaLead.Infrastructure.Licensing;

/// <summary>
/// Donanım parmak izi (HWID) toplayıcısı. Windows üzerinde MachineGuid, CPU Id, BaseBoard Serial,
/// disk seri numarası ve işlemci sayısının SHA256 özeti alınır. Ham parmak izi dışarı verilmez —
/// yalnızca özetten türetilen kodlar döner. Donanım bileşeni değiştiğinde parmak izi de değişir.
/// </summary>
public sealed class HwidCollector : IHwidCollector
{
    public HwidSnapshot Collect()
    {
        var machineGuid = TryReadMachineGuid();
        var cpuId = TryReadWmiValue("Win32_Processor", "ProcessorId");
        var boardSerial = TryReadWmiValue("Win32_BaseBoard", "SerialNumber");
        var diskSerial = TryReadWmiValue("Win32_DiskDrive", "SerialNumber");
        // The machine name is returned for display but is not part of the hashed string, so
        // renaming the computer does not change the codes.
        var machineName = Environment.MachineName;

        var raw = string.Join("|", new[] { machineGuid ?? "no-guid", cpuId ?? "no-cpu", boardSerial ?? "no-board", diskSerial ?? "no-disk", Environment.ProcessorCount.ToString() });
        // The hash is 64 uppercase hex characters. The display code takes the first 32; the short
        // code splits the first 16 into 8-4-4 groups, so a hash starting 0123456789ABCDEF gives
        // HL-01234567-89AB-CDEF.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToUpperInvariant();
        var displayCode = "HL-" + hash[..32];
        var shortCode = $"HL-{hash[..8]}-{hash[8..12]}-{hash[12..16]}";

        return new HwidSnapshot(displayCode, shortCode, machineName);
    }

    public string ComputeServerHwidHash(string rawHwid, string appCode)
    {
        // The app code is trimmed and lowercased and the raw value is trimmed, so "HL " and "hl"
        // give the same hash. The result is lowercase hex.
        var combined = appCode.Trim().ToLowerInvariant() + "::" + rawHwid.Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string? TryReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit registry view is requested explicitly, so a 32-bit process reads the same
            // key as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptoKey?.GetValue("MachineGuid")?.ToString()?.Trim();
        }
        catch { return null; }
    }

    private static string? TryReadWmiValue(string wmiClass, string propertyName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}");
            using var collection = searcher.Get();
            foreach (var item in collection)
            {
                var value = item[propertyName]?.ToString()?.Trim();
                // Returns the first instance whose value is not blank and not one of the listed
                // placeholder strings. With several disks, the order WMI returns them in decides
                // which serial is used.
                if (!string.IsNullOrWhiteSpace(value) && !value.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) && !value.Equals("Default string", StringComparison.OrdinalIgnoreCase) && !value.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }
        catch { }
        return null;
    }
}
