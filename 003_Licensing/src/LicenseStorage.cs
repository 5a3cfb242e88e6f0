using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Evtavan.Licensing
{
    /// <summary>
    /// Persists the <see cref="LicenseInfo"/> blob to
    /// <c>%LOCALAPPDATA%\{AppFolder}\license.dat</c>, encrypted with
    /// Windows DPAPI under the current user's master key. A different
    /// Windows user on the same machine cannot decrypt it.
    /// </summary>
    public class LicenseStorage
    {
        private readonly string _path;

        public LicenseStorage(LicenseOptions options)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                options.AppFolder);
            // Same folder as trial.dat, so removing this folder removes both the license and the
            // primary trial record.
            _path = Path.Combine(folder, "license.dat");
        }

        public LicenseInfo? Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var cipher = File.ReadAllBytes(_path);
                // With CurrentUser scope, the data only decrypts for the same Windows user. Any
                // failure here returns null through the catch below.
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<LicenseInfo>(plain);
            }
            catch
            {
                // Corrupt or unreadable — treat as no license.
                return null;
            }
        }

        public void Save(LicenseInfo info)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.SerializeToUtf8Bytes(info);
            // Exceptions in Save are not caught here and reach the caller.
            var cipher = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, cipher);
        }

        public void Delete()
        {
            // Delete never throws. A file that cannot be removed silently stays in place.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { /* ignore */ }
        }
    }
}
