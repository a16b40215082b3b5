using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using TorveRia.Common.Interfaces;
using TorveRia.Web;
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;

namespace TorveRia.Common;

/// <summary>
/// Token is the primary key. The columns after LifetimeMinutes were added to the table later, see
/// WebAccessDb.Migrate.
/// </summary>
public class QrToken
{
    public string Token { get; set; }
    public string User { get; set; }
    public DateTime Expires { get; set; }
    public bool Used { get; set; }
    public int LifetimeMinutes { get; set; }
    public DateTime? Created { get; set; }

    /// <see cref="QrTokenSource"/>, stored as an int.
    public int Source { get; set; }

    public int UseCount { get; set; }
    public DateTime? LastUsed { get; set; }

    /// <see cref="WebRole"/>, stored as an int. A scan admits the phone as this
    /// role.
    public int Role { get; set; }
}

/// <summary>
/// A web-client login, recorded so it can be seen and ended on the device.
/// Persisted in <see cref="QrLoginTokenStore"/>'s database rather than held
/// in memory.
/// </summary>
public class WebSession
{
    /// <summary>
    /// Primary key of the Sessions table.
    /// </summary>
    public string Id { get; set; }
    public string User { get; set; }

    /// <see cref="WebOrigin"/>.
    public int Origin { get; set; }

    /// <summary>The token's ShortId.</summary>
    public string TokenId { get; set; }

    /// <summary>
    /// Where the token came from. Stored with the session, since the token row
    /// itself may be deleted later. <see cref="QrTokenSource"/>.
    /// </summary>
    public int TokenSource { get; set; }

    /// <summary>
    /// <see cref="WebRole"/>. The token's role, recorded with the session so
    /// it is available without a lookup and survives the token being removed.
    /// </summary>
    public int Role { get; set; }

    public DateTime Created { get; set; }
    public DateTime LastSeen { get; set; }
    public string Address { get; set; }
    public string UserAgent { get; set; }
}

/// <summary>
/// Maps onto the tables that WebAccessDb.Migrate creates. Only the keys are configured here, and
/// column names follow the property names.
/// </summary>
public class QrTokenDbContext : DbContext
{
    public DbSet<QrToken> Tokens => Set<QrToken>();
    public DbSet<WebSession> Sessions => Set<WebSession>();

    public QrTokenDbContext(DbContextOptions<QrTokenDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<QrToken>().HasKey(t => t.Token);
        modelBuilder.Entity<WebSession>().HasKey(s => s.Id);
    }
}

public static class WebAccessDb
{
    /// <summary>
    /// The path whose schema has been brought up to date. Null until the first open, and reset
    /// whenever the path is overridden.
    /// </summary>
    private static string _schemaReadyFor;

    /// <summary>Points the store at a database file. Intended for tests only.</summary>
    public static void UseForTests(string path)
    {
        _pathOverride = path;
        _schemaReadyFor = null;
        // Sessions read from the previous file must not carry over to the new one.
        WebSessionStore.ForgetLoaded();
    }

    private static string _pathOverride;

    /// <summary>
    /// When no test override is set, each read resolves the settings service from the Prism
    /// container.
    /// </summary>
    public static string Path => _pathOverride ?? ServerPaths.GetQrCodesDatabasePath(Prism.Ioc.ContainerLocator.Container.Resolve<ISettingsService>().PathProgrammDocs);

    // Serialises schema changes; see EnsureSchema.
    private static readonly object SchemaGate = new object();

    public static QrTokenDbContext Open()
    {
        string path = Path;
        // Must run before the context is built, so the context never queries tables or columns
        // that are not there yet.
        EnsureSchema(path);
        return new QrTokenDbContext(new DbContextOptionsBuilder<QrTokenDbContext>()
            .UseSqlite($"Data Source={path}")
            .Options);
    }

    /// <summary>
    /// Brings a database created by an earlier build up to the current model.
    ///
    /// This is done by hand because <c>EnsureCreated</c> trusts any existing
    /// file as-is, so it can neither add a column nor notice a file written by
    /// an older version. Each step checks first, which makes this safe to run
    /// on every open.
    /// </summary>
    internal static void EnsureSchema(string path)
    {
        // Applied once per path. Without this every open would read
        // PRAGMA table_info again.
        if (_schemaReadyFor == path) return;

        lock (SchemaGate)
        {
            // Checked again inside the lock, since another thread may have finished the migration
            // while this one waited.
            if (_schemaReadyFor == path) return;
            Migrate(path);
            // Set only after Migrate returns. If Migrate throws, the next open tries again.
            _schemaReadyFor = path;
        }
    }

    private static void Migrate(string path)
    {
        // SQLite creates a missing file but not its missing folder.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();

        // This is the table layout of the oldest files. Later columns are added by the checks
        // below, so an old file and a new one end up the same.
        Execute(connection,
            "CREATE TABLE IF NOT EXISTS \"Tokens\" (" +
            "\"Token\" TEXT NOT NULL CONSTRAINT \"PK_Tokens\" PRIMARY KEY, " +
            "\"User\" TEXT NOT NULL, " +
            "\"Expires\" TEXT NOT NULL, " +
            "\"Used\" INTEGER NOT NULL, " +
            "\"LifetimeMinutes\" INTEGER NOT NULL)");

        // What the token list shows and counts. Added by hand because the
        // database predates it and EnsureCreated will not alter an existing
        // file. NULL / zero is what every pre-existing token reads back as, so
        // no backfill is needed.
        HashSet<string> columns = Columns(connection, "Tokens");

        // Without a DEFAULT, an existing row reads NULL here, which the nullable Created and
        // LastUsed properties accept.
        if (!columns.Contains("Created"))
            Execute(connection, "ALTER TABLE \"Tokens\" ADD COLUMN \"Created\" TEXT NULL");

        // SQLite requires a DEFAULT to add a NOT NULL column to a table that already has rows.
        if (!columns.Contains("Source"))
            Execute(
                connection,
                "ALTER TABLE \"Tokens\" ADD COLUMN \"Source\" INTEGER NOT NULL DEFAULT 0");

        if (!columns.Contains("UseCount"))
            Execute(
                connection,
                "ALTER TABLE \"Tokens\" ADD COLUMN \"UseCount\" INTEGER NOT NULL DEFAULT 0");

        if (!columns.Contains("LastUsed"))
            Execute(connection, "ALTER TABLE \"Tokens\" ADD COLUMN \"LastUsed\" TEXT NULL");

        if (!columns.Contains("Role"))
            Execute(
                connection,
                "ALTER TABLE \"Tokens\" ADD COLUMN \"Role\" INTEGER NOT NULL DEFAULT 0");

        // A new file gets Role already in this table. The check below covers files created before
        // that column existed.
        Execute(connection,
            "CREATE TABLE IF NOT EXISTS \"Sessions\" (" +
            "\"Id\" TEXT NOT NULL CONSTRAINT \"PK_Sessions\" PRIMARY KEY, " +
            "\"User\" TEXT NOT NULL, " +
            "\"Origin\" INTEGER NOT NULL, " +
            "\"TokenId\" TEXT NULL, " +
            "\"TokenSource\" INTEGER NOT NULL DEFAULT 0, " +
            "\"Created\" TEXT NOT NULL, " +
            "\"LastSeen\" TEXT NOT NULL, " +
            "\"Address\" TEXT NULL, " +
            "\"UserAgent\" TEXT NULL, " +
            "\"Role\" INTEGER NOT NULL DEFAULT 0)");

        // Added retroactively: sessions written before roles existed are read
        // as their column's default.
        if (!Columns(connection, "Sessions").Contains("Role"))
            Execute(connection,
                "ALTER TABLE \"Sessions\" ADD COLUMN \"Role\" INTEGER NOT NULL DEFAULT 0");
    }

    private static HashSet<string> Columns(SqliteConnection connection, string table)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        // The table name is put into the SQL as text, so it must only ever be one of the fixed
        // names used here.
        command.CommandText = $"PRAGMA table_info(\"{table}\")";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            names.Add(reader.GetString(1));
        return names;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
