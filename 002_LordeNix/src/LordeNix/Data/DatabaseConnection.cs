using Microsoft.Data.SqlClient;

namespace LordeNix.Data;

public class DatabaseConnection
{
    private string _baseConnectionString = "";
    private readonly List<string> _knownDatabases = new();

    public string CurrentDatabase  { get; set; } = "";
    public HashSet<string> HiddenDatabases { get; private set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<string> KnownDatabases => _knownDatabases;
    public string ServerName       { get; private set; } = "";
    /// <summary>
    /// A connection string that still contains the shipped placeholder server name is treated as
    /// not configured.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_baseConnectionString) &&
        !_baseConnectionString.Contains("YOUR_SERVER_HERE");

    public void LoadFromConfig(AppConfig config)
    {
        _baseConnectionString = config.GetDefaultConnectionString();
        ServerName = AppConfig.GetServerName(_baseConnectionString);
        _knownDatabases.Clear();
        _knownDatabases.AddRange(config.KnownDatabases);
        HiddenDatabases = new HashSet<string>(config.HiddenDatabases, StringComparer.OrdinalIgnoreCase);
        // A current selection survives a reload. The first known database is applied only when
        // nothing is selected yet.
        if (_knownDatabases.Count > 0 && string.IsNullOrEmpty(CurrentDatabase))
            CurrentDatabase = _knownDatabases[0];
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. A null name means
    /// CurrentDatabase is used.
    /// </summary>
    public async Task<SqlConnection> OpenConnectionAsync(string? databaseName = null)
    {
        var db   = databaseName ?? CurrentDatabase;
        var csb  = new SqlConnectionStringBuilder(_baseConnectionString) { InitialCatalog = db };
        HardenForAzure(csb);
        var conn = new SqlConnection(csb.ConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Azure SQL hardening: force Encrypt=True, allow a connect-retry budget,
    /// and keep a small connection pool warm. On-prem targets keep defaults.
    /// </summary>
    private static void HardenForAzure(SqlConnectionStringBuilder b)
    {
        // Anything that isn't an Azure SQL host keeps the connection string exactly as configured.
        if (!b.DataSource.Contains("database.windows.net", StringComparison.OrdinalIgnoreCase)) return;

        // Azure SQL requires encrypted transport; flip Encrypt to Mandatory
        // regardless of whatever the user wrote into the connection string.
        b.Encrypt = SqlConnectionEncryptOption.Mandatory;

        // Azure drops idle connections silently. ADO.NET's default single-shot
        // logic surfaces this as a vague "service not available" error. With a
        // retry budget, the driver transparently recovers.
        if (b.ConnectRetryCount < 3)   b.ConnectRetryCount   = 3;
        // This is set unconditionally, replacing any interval given in the connection string.
        b.ConnectRetryInterval = 10;   // seconds — driver's backoff window

        // Pool bootstrapping: keep a couple of connections warm so the first
        // user query doesn't have to pay the 5–15 s login cost cold.
        b.Pooling = true;
        // The pool size is only ever raised, so a larger configured minimum is kept.
        if (b.MinPoolSize < 2) b.MinPoolSize = 2;
    }

    /// <summary>
    /// Opens a connection with a specific (shorter) timeout — useful for
    /// discovery scans where waiting 15s per database is unacceptable.
    /// </summary>
    public async Task<SqlConnection> OpenConnectionWithTimeoutAsync(string databaseName, int timeoutSeconds = 5)
    {
        var csb = new SqlConnectionStringBuilder(_baseConnectionString)
        {
            InitialCatalog = databaseName,
            ConnectTimeout = timeoutSeconds,
        };
        HardenForAzure(csb);
        // For probes, never retry — they should fail fast and move on.
        csb.ConnectRetryCount = 0;
        var conn = new SqlConnection(csb.ConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Lightweight probe — returns true if we can open a connection to the
    /// given database (or the current one) without errors. Use for a
    /// "Test connection" button or wizard page.
    /// </summary>
    public async Task<(bool ok, string error)> TestConnectionAsync(string? databaseName = null)
    {
        try
        {
            // The normal timeout and retry settings apply here, not the short probe ones. The
            // connection is closed straight away, and any failure is returned as a message instead
            // of being thrown.
            using var conn = await OpenConnectionAsync(databaseName);
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}

/// <summary>
/// Microsoft.Data.SqlClient auth provider that acquires Entra ID tokens via
/// MSAL public-client flow (interactive, cached, silent-first). Registered
/// once at app startup via <see cref="Register"/>.
/// </summary>
public sealed class EntraTokenProvider : SqlAuthenticationProvider
{
    // Public client app ID with delegated access to Azure SQL.
    // Users interactively sign in as themselves and keep their own roles —
    // no confidential client secret is held.
    // Override with the EVTAVAN_ENTRA_CLIENT_ID env var for custom Azure app.
    private const string DefaultClientId = "YOUR_ENTRA_CLIENT_ID";

    /// <summary>
    /// Only one interactive sign-in runs at a time. Concurrent connection attempts therefore wait
    /// for it rather than each opening a browser prompt.
    /// </summary>
    private static readonly SemaphoreSlim InteractiveLock = new(1, 1);
    /// <summary>
    /// Each authority gets one cached application task, so concurrent callers share the same
    /// instance and token cache.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<Microsoft.Identity.Client.IPublicClientApplication>>
        Apps = new();

    public static void Register()
    {
        SqlAuthenticationProvider.SetProvider(
            SqlAuthenticationMethod.ActiveDirectoryInteractive,
            new EntraTokenProvider());
    }

    public override bool IsSupported(SqlAuthenticationMethod method)
        => method == SqlAuthenticationMethod.ActiveDirectoryInteractive;

    public override async Task<SqlAuthenticationToken> AcquireTokenAsync(
        SqlAuthenticationParameters p)
    {
        var app = await GetAppAsync(p.Authority).ConfigureAwait(false);
        var scopes = new[] { p.Resource.TrimEnd('/') + "/.default" };

        // 1) Try silent with any cached account matching the requester.
        var result = await TrySilentAsync(app, scopes, p.UserId).ConfigureAwait(false);
        if (result is null)
        {
            await InteractiveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The silent attempt is repeated under the lock because a caller that held the
                // lock before may already have signed in and filled the cache.
                result = await TrySilentAsync(app, scopes, p.UserId).ConfigureAwait(false);
                if (result is null)
                {
                    // An abandoned sign-in is cancelled after three minutes, which surfaces as an
                    // exception to the connection attempt.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                    var b = app.AcquireTokenInteractive(scopes)
                              .WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount);
                    if (!string.IsNullOrEmpty(p.UserId))
                        b = b.WithLoginHint(p.UserId);
                    result = await b.ExecuteAsync(cts.Token).ConfigureAwait(false);
                }
            }
            finally { InteractiveLock.Release(); }
        }

        return new SqlAuthenticationToken(result.AccessToken, result.ExpiresOn);
    }

    private static async Task<Microsoft.Identity.Client.AuthenticationResult?> TrySilentAsync(
        Microsoft.Identity.Client.IPublicClientApplication app,
        string[] scopes,
        string? userHint)
    {
        try
        {
            var accounts = (await app.GetAccountsAsync().ConfigureAwait(false)).ToList();
            // Without a hint, the first cached account is used. With a hint, only an account whose
            // username matches it case-insensitively is used.
            var account = string.IsNullOrEmpty(userHint)
                ? accounts.FirstOrDefault()
                : accounts.FirstOrDefault(a => a.Username.Equals(userHint, StringComparison.OrdinalIgnoreCase));
            if (account is null) return null;
            return await app.AcquireTokenSilent(scopes, account)
                            .ExecuteAsync().ConfigureAwait(false);
        }
        catch (Microsoft.Identity.Client.MsalUiRequiredException)
        {
            // Only "UI required" means "fall back to interactive". Every other MSAL failure
            // propagates.
            return null;
        }
    }

    /// <summary>
    /// Build (or reuse) a PublicClientApplication for the given authority.
    /// Client ID defaults to <see cref="DefaultClientId"/>, overridable via
    /// EVTAVAN_ENTRA_CLIENT_ID env var if you've registered your own.
    /// Redirect is loopback http://localhost.
    /// </summary>
    private static Task<Microsoft.Identity.Client.IPublicClientApplication>
        GetAppAsync(string authority)
        => Apps.GetOrAdd(authority, async auth =>
        {
            var clientId = Environment.GetEnvironmentVariable("EVTAVAN_ENTRA_CLIENT_ID");
            if (string.IsNullOrWhiteSpace(clientId)) clientId = DefaultClientId;

            var app = Microsoft.Identity.Client.PublicClientApplicationBuilder
                .Create(clientId)
                .WithAuthority(auth, true)
                .WithRedirectUri("http://localhost")
                .Build();

            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evtavan", "RenvaLin");
            var cacheProps = new Microsoft.Identity.Client.Extensions.Msal
                .StorageCreationPropertiesBuilder("msal_token.cache", cachePath)
                .Build();
            var cacheHelper = await Microsoft.Identity.Client.Extensions.Msal
                .MsalCacheHelper.CreateAsync(cacheProps).ConfigureAwait(false);
            // The token cache is persisted to disk, so silent sign-in can succeed across
            // application restarts.
            cacheHelper.RegisterCache(app.UserTokenCache);

            return app;
        });
}
