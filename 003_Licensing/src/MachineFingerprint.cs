using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Evtavan.Licensing
{
    /// <summary>
    /// Derives a stable machine ID from the Windows
    /// <c>MachineGuid</c> (HKLM\SOFTWARE\Microsoft\Cryptography). The
    /// raw guid never leaves the device — only a salted SHA-256 prefix
    /// does.
    /// </summary>
    public static class MachineFingerprint
    {
        // Salt is fixed at the suite level rather than per-product so a
        // single device is identifiable across all Evtavan products the
        // user owns.
        private const string Salt = "evtavan-suite-v1";

        public static string Compute()
        {
            // Falls back to the machine name when the registry value cannot be read, which yields
            // a different ID than the GUID would.
            var raw = GetMachineGuid() ?? Environment.MachineName;
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw + "|" + Salt));
            // 16 hex chars.
            var sb = new StringBuilder(16);
            // The first 8 hash bytes as two lowercase hex chars each give 16 characters, or 64
            // bits.
            for (var i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        private static string? GetMachineGuid()
        {
            try
            {
                // The 64-bit view is forced so that a 32-bit process reads the same key as a
                // 64-bit one.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
