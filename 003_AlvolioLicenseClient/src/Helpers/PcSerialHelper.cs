/*
 * Derives a stable PC identifier by hashing the OS machine ID, using the machine name instead when
 * no ID can be read.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alvolio.License.Client.Helpers;

/// <summary>
/// PC 고유 식별값 — 기기 ID 의 SHA-256 (같은 PC 에서는 항상 같은 값)
/// </summary>
public static class PcSerialHelper
{
    public static string GetPcSerial()
    {
        var id = ReadMachineId();
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        // The SHA-256 hash is 32 bytes, which is 64 hex characters; the slice keeps the first 32
        // characters (128 bits). Trim drops any trailing newline the machine-id file contains.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim())))[..32];
    }

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (File.Exists("/etc/machine-id")) return File.ReadAllText("/etc/machine-id");
        }
        catch { }
        return null;
    }
}
