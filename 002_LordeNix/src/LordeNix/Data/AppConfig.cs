/*
 * Holds the application's saved settings (server connections, database lists, window placement,
 * users, theme and workspace choices) and reads and writes them as JSON. Load prefers the per-user
 * copy under the roaming application-data folder and falls back to the file beside the executable,
 * while Save writes only the per-user copy. Before serialising, Save moves any inline SQL password
 * out of each connection string into a DPAPI-protected field. GetDefaultConnectionString puts the
 * password back, so callers such as DatabaseConnection.LoadFromConfig get a complete connection
 * string. The user helpers match Users against the Windows login name to choose a display name and
 * role.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeNix.Data;

/// <summary>
/// System.Text.Json serialises and deserialises the whole object. Each public settable property
/// becomes a JSON key, and the initialisers supply the values used when a key is absent or the file
/// cannot be read.
/// </summary>
public class AppConfig
{
    public List<ServerConnection> ServerConnections { get; set; } = new();
    /// <summary>
    /// DatabaseConnection.LoadFromConfig copies this list, and its first entry becomes the current
    /// database when none is set yet.
    /// </summary>
    public List<string> KnownDatabases { get; set; } = new();
    /// <summary>
    /// DatabaseConnection turns this into a case-insensitive set, so names differing only in casing
    /// count as the same database.
    /// </summary>
    public List<string> HiddenDatabases { get; set; } = new();
    public string FavoriteDatabase { get; set; } = "";

    // Remember window size
    public bool RememberWindowSize { get; set; } = true;
    /// <summary>
    /// These stay zero until a size has been saved, because int defaults apply when the keys are
    /// missing from the file.
    /// </summary>
    public int  WindowWidth   { get; set; }
    public int  WindowHeight  { get; set; }
    public int  WindowX       { get; set; }
    public int  WindowY       { get; set; }
    public bool IsMaximized   { get; set; }

    // Multi-user
    public List<AppUser> Users { get; set; } = new();
    /// <summary>
    /// Top-level fallback name, used by GetCurrentDisplayName only when no matching Users entry has
    /// a non-blank DisplayName.
    /// </summary>
    public string        DisplayName { get; set; } = "";
    public bool          DarkTheme   { get; set; }

    // Telemetry
    public string AppInsightsConnectionString { get; set; } = "";

    // Workspace selection
    public string WorkspaceMode  { get; set; } = "";
    public string LastWorkspace  { get; set; } = "";

    /// <summary>
    /// Username is compared case-insensitively with the Windows login name. Role is checked against
    /// SuperAdmin and Admin by IsCurrentUserMaster.
    /// </summary>
    public class AppUser
    {
        public string Username    { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Role        { get; set; } = "User";
        public bool   IsActive    { get; set; } = true;
    }

    /// <summary>
    /// The explicit JsonPropertyName attributes fix the key names written to disk, and Load reads
    /// keys case-insensitively anyway.
    /// </summary>
    public class ServerConnection
    {
        [System.Text.Json.Serialization.JsonPropertyName("IsDefault")]
        public bool IsDefault { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Name")]
        public string Name { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("ConnectionString")]
        public string ConnectionString { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("Location")]
        public string Location { get; set; } = "Network";

        /// <summary>
        /// DPAPI-protected blob for the SQL password. When present, the Password
        /// is stripped from ConnectionString on disk and re-injected at runtime
        /// by <see cref="AppConfig.GetDefaultConnectionString"/>. DPAPI is bound
        /// to the current Windows user, so other users on the same machine
        /// cannot decrypt it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("EncryptedPassword")]
        public string EncryptedPassword { get; set; } = "";
    }

    // ── Persistence ──────────────────────────────────────────────────────
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LordeNix");
    /// <summary>
    /// Load reads this path first, and Save writes only here, apart from a transient .tmp file and
    /// a .corrupt copy made after a failed load.
    /// </summary>
    private static readonly string UserConfigPath =
        Path.Combine(AppDataDir, "appsettings.json");

    // Fallback: file next to the EXE. Only read, never written to.
    private static readonly string DefaultConfigPath =
        Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    /// <summary>
    /// Loads settings from <c>%APPDATA%\LordeNix\appsettings.json</c>.
    /// If that user copy doesn't exist yet, the file shipped next to the
    /// application is read instead. A user copy that fails to load is
    /// copied aside as <c>.corrupt</c> and defaults are returned.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            // A user copy wins even if it is invalid, and then the shipped file is not tried; the
            // catch below returns defaults instead.
            var sourcePath = File.Exists(UserConfigPath) ? UserConfigPath : DefaultConfigPath;
            if (!File.Exists(sourcePath)) return new();

            var json = File.ReadAllText(sourcePath);
            // An empty or whitespace-only file gives defaults rather than reaching the
            // deserialiser.
            if (string.IsNullOrWhiteSpace(json)) return new();

            // Case-insensitive matching maps keys written in any casing onto the properties. A
            // literal JSON null deserialises to null and is replaced by defaults.
            return JsonSerializer.Deserialize<AppConfig>(json,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new();
        }
        catch
        {
            try
            {
                // The copy overwrites any earlier .corrupt file, so only the latest one is kept.
                // The original stays in place until the next Save replaces it.
                if (File.Exists(UserConfigPath)) File.Copy(UserConfigPath, UserConfigPath + ".corrupt", overwrite: true);
            }
            catch { /* swallow — best-effort forensic copy */ }
            return new();
        }
    }

    /// <summary>
    /// Writes settings to <c>%APPDATA%\LordeNix\appsettings.json</c>
    /// atomically (via a <c>.tmp</c> + rename) so a crash mid-write can't
    /// corrupt the file.
    /// </summary>
    public void Save()
    {
        // CreateDirectory does nothing when the folder already exists, so the first save and later
        // saves take the same path.
        Directory.CreateDirectory(AppDataDir);
        // Runs before serialising so the written JSON holds no inline password. It changes this
        // instance, so after Save the in-memory ConnectionString values also lack the password
        // until GetDefaultConnectionString reinserts it.
        SecureConnectionSecrets();
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        var tmp  = UserConfigPath + ".tmp";
        File.WriteAllText(tmp, json);
        // File.Replace swaps the finished temp file over the existing one. On the first save there
        // is nothing to replace, so the temp file is simply renamed.
        if (File.Exists(UserConfigPath)) File.Replace(tmp, UserConfigPath, null);
        else                              File.Move(tmp, UserConfigPath);
    }

    /// <summary>
    /// Picks the first connection flagged IsDefault, else the first in the list, else returns an
    /// empty string. For example, with [A, B(IsDefault)] it returns B's string with its password
    /// restored.
    /// </summary>
    public string GetDefaultConnectionString()
    {
        var srv = ServerConnections.FirstOrDefault(s => s.IsDefault)
               ?? ServerConnections.FirstOrDefault();
        if (srv == null) return "";
        return InjectDecryptedPassword(srv);
    }

    // ── Secret-handling helpers ──────────────────────────────────────────

    private void SecureConnectionSecrets()
    {
        // Before writing to disk, split any inline Password into the DPAPI
        // slot. If the user edited ConnectionString directly (e.g., via the
        // Connect dialog), this catches it on the next save.
        foreach (var srv in ServerConnections)
        {
            // Entries without a connection string are left untouched.
            if (string.IsNullOrEmpty(srv.ConnectionString)) continue;
            try
            {
                // A string the builder cannot parse throws, and the catch leaves that entry
                // exactly as it was.
                var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(srv.ConnectionString);
                if (!string.IsNullOrEmpty(b.Password))
                {
                    srv.EncryptedPassword = Protect(b.Password);
                    // The connection string is rebuilt from the builder with the password cleared,
                    // so it is saved in the builder's own formatting.
                    b.Password = "";
                    srv.ConnectionString = b.ConnectionString;
                }
            }
            catch { /* leave as-is */ }
        }
    }

    private static string InjectDecryptedPassword(ServerConnection srv)
    {
        // Without a stored blob the connection string is returned as saved, which covers entries
        // that never had an inline password.
        if (string.IsNullOrEmpty(srv.EncryptedPassword)) return srv.ConnectionString;
        try
        {
            var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(srv.ConnectionString);
            // If decryption fails, Unprotect yields an empty string, so the password becomes empty
            // rather than an exception reaching the caller.
            b.Password = Unprotect(srv.EncryptedPassword);
            return b.ConnectionString;
        }
        catch { return srv.ConnectionString; }
    }

    /// <summary>
    /// Encrypts the UTF-8 bytes with DPAPI in CurrentUser scope and Base64-encodes the result so it
    /// fits in a JSON string. Any failure returns an empty string.
    /// </summary>
    private static string Protect(string plaintext)
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
            var prot  = System.Security.Cryptography.ProtectedData.Protect(
                            bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(prot);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Reverses Protect in three steps: Base64 decode, DPAPI unprotect under the current Windows
    /// user, then UTF-8 decode. A malformed blob, or one made by another user, returns an empty
    /// string.
    /// </summary>
    private static string Unprotect(string protectedBase64)
    {
        try
        {
            var prot  = Convert.FromBase64String(protectedBase64);
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                            prot, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Tries, in order, the matching Users entry's DisplayName, the top-level DisplayName, then the
    /// Windows login name with its first letter capitalised. For example, admin becomes Admin, and
    /// "User" is returned only when the login name is empty.
    /// </summary>
    public string GetCurrentDisplayName()
    {
        var user = Users.FirstOrDefault(u =>
            u.Username.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase));
        if (user != null && !string.IsNullOrWhiteSpace(user.DisplayName)) return user.DisplayName;
        if (!string.IsNullOrWhiteSpace(DisplayName))                       return DisplayName;

        var sysUser = Environment.UserName;
        if (!string.IsNullOrEmpty(sysUser))
        {
            var first = char.ToUpper(sysUser[0]);
            // For a one-character name the slice sysUser[1..] is empty, so "a" gives "A".
            return first + sysUser[1..];
        }
        return "User";
    }

    /// <summary>
    /// Returns the matching user's Role, or an empty string when the login name has no entry, so
    /// unlisted users have no role.
    /// </summary>
    public string GetCurrentRole()
    {
        var user = Users.FirstOrDefault(u =>
            u.Username.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase));
        return user?.Role ?? "";
    }

    /// <summary>
    /// True only for the roles SuperAdmin or Admin in any casing. The default role User, or no
    /// entry at all, gives false.
    /// </summary>
    public bool IsCurrentUserMaster() =>
        GetCurrentRole().Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase) ||
        GetCurrentRole().Equals("Admin",      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the semicolon-separated key=value pairs and returns the trimmed value of the first
    /// Server or Data Source key; "Data Source= srv1 ;Initial Catalog=x" gives "srv1". Splitting
    /// only at the first '=' keeps values that contain '=' whole. Returns empty when neither key is
    /// present.
    /// </summary>
    public static string GetServerName(string cs)
    {
        if (string.IsNullOrEmpty(cs)) return "";
        foreach (var part in cs.Split(';'))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 &&
                (kv[0].Trim().Equals("Server",      StringComparison.OrdinalIgnoreCase) ||
                 kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase)))
                return kv[1].Trim();
        }
        return "";
    }
}
