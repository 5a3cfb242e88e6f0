using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evtavan.Licensing
{
    /// <summary>
    /// Persists the local trial-start timestamp.
    ///
    /// <para>The start is written to two places: an encrypted
    /// <c>trial.dat</c> alongside the license file, and a hidden marker
    /// in the roaming profile whose name doesn't scream "trial timer".
    /// On any read we pick the EARLIEST valid start — so a partial reset
    /// (delete one marker, the other survives) leaves the trial end date
    /// exactly where it was.</para>
    ///
    /// <para>The marker stores the start ticks XOR'd with a fixed
    /// scramble so a casual <c>type</c> of the file does not print a
    /// human-readable timestamp.</para>
    /// </summary>
    public class TrialStorage
    {
        private readonly string _primaryPath;
        private readonly string _markerPath;

        // Non-zero scramble applied to the marker's ticks.
        private const ulong Scramble = 6826082501108678878UL;

        /// <summary>
        /// MachineId ties the record to the ID from MachineFingerprint. Load ignores records
        /// written under another ID.
        /// </summary>
        private sealed class TrialRecord
        {
            public DateTime StartUtc { get; set; }
            public string MachineId { get; set; } = "";
        }

        public TrialStorage(LicenseOptions options)
        {
            // Same folder as license.dat, under the local (non-roaming) profile.
            _primaryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                options.AppFolder,
                "trial.dat");

            // Marker filename derived from a hash of the product slug
            // so two Evtavan products installed on the same machine don't
            // clobber each other's marker. No "trial" in the name so a
            // left-over file isn't obviously a trial reset hint.
            var slugHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("evtavan-trial:" + options.ProductSlug)))
                .Substring(0, 12)
                .ToLowerInvariant();
            // Lives under roaming AppData in a shared "Evtavan" folder outside AppFolder, so
            // removing the app's local folder leaves it in place. The name is "." plus 12 hex
            // chars plus ".vt".
            _markerPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Evtavan",
                "." + slugHash + ".vt");
        }

        /// <summary>
        /// Return the persisted trial start, or null if no trace exists.
        /// If multiple locations have markers (because the user nuked
        /// some but not others), the EARLIEST timestamp wins so a partial
        /// reset cannot extend the trial.
        /// </summary>
        public DateTime? Load(string machineId)
        {
            DateTime? primary = null;
            DateTime? marker = null;

            // Primary record: DPAPI-encrypted under the user's master key,
            // with a machine-ID guard so a copy from another machine
            // cannot extend the trial.
            try
            {
                if (File.Exists(_primaryPath))
                {
                    var plain = ProtectedData.Unprotect(File.ReadAllBytes(_primaryPath), null, DataProtectionScope.CurrentUser);
                    var record = JsonSerializer.Deserialize<TrialRecord>(plain);
                    // A record carrying another machine's ID is skipped silently rather than
                    // raising an error.
                    if (record is not null && record.MachineId == machineId)
                        primary = record.StartUtc;
                }
            }
            catch { }

            // Scattered marker.
            try
            {
                if (File.Exists(_markerPath))
                {
                    // Expects 16 hex chars. Odd-length or too-short text throws here, and the
                    // catch then ignores the marker. Byte order follows platform endianness,
                    // matching GetBytes in Start.
                    var raw = File.ReadAllText(_markerPath).Trim();
                    // XOR'd with the scramble so the file isn't a
                    // human-readable date sitting in roaming.
                    var ticksObfus = BitConverter.ToUInt64(Convert.FromHexString(raw));
                    var ticks = (long)(ticksObfus ^ Scramble);
                    // Accepts only starts after tick zero and at most one day ahead of now. A
                    // marker that decodes outside that range is discarded.
                    if (ticks > DateTime.MinValue.Ticks && ticks <= DateTime.UtcNow.Ticks + TimeSpan.FromDays(1).Ticks)
                        marker = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
            catch { }

            // Earliest wins — partial resets must not extend the trial.
            return (primary, marker) switch
            {
                ({ } a, { } b) => a < b ? a : b,
                ({ } a, null) => a,
                (null, { } b) => b,
                _ => null,
            };
        }

        /// <summary>
        /// Write the trial-start record. If a record already exists, the
        /// original start is preserved (we want a re-install to NOT extend
        /// the trial). Returns the effective start time.
        /// </summary>
        public DateTime Start(string machineId)
        {
            // Load applies the same machine-ID check, so an existing start is reused and the
            // window is not reset.
            var existing = Load(machineId);
            // Both copies are rewritten with the same start, which restores whichever one was
            // missing.
            var start = existing ?? DateTime.UtcNow;

            // Primary record: DPAPI-encrypted alongside the license file.
            try
            {
                // Each write is independent, so one failing does not stop the other. If neither
                // persists, the returned start lives only in the caller's memory.
                var dir = Path.GetDirectoryName(_primaryPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var record = new TrialRecord { StartUtc = start, MachineId = machineId };
                var plain = JsonSerializer.SerializeToUtf8Bytes(record);
                var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_primaryPath, cipher);
            }
            catch { }

            // Scattered marker: same number, obfuscated, hidden attribute
            // set so the casual delete-the-folder bypass also has to
            // confront the marker. Not a hard guarantee, but materially
            // raises the effort.
            try
            {
                var dir = Path.GetDirectoryName(_markerPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The ticks are XOR-masked and then written as 16 hex chars of machine-endian
                // bytes. Load reverses both steps.
                var ticksMasked = (ulong)start.Ticks ^ Scramble;
                var hex = Convert.ToHexString(BitConverter.GetBytes(ticksMasked));
                File.WriteAllText(_markerPath, hex);
                try
                {
                    // A failure to set the hidden attribute leaves the already-written marker in
                    // place.
                    File.SetAttributes(_markerPath, FileAttributes.Hidden);
                }
                catch { }
            }
            catch { }

            return start;
        }
    }
}
