/*
 * Creates a uniquely named PostgreSQL database for each test class, loads the schema and seed
 * scripts into it, and drops it once the class's tests finish. InitializeAsync first connects to
 * the server's postgres database to run the create, then points Settings at the new database.
 * ExecuteAsync and ScalarAsync each open their own connection from the current Settings, so they
 * reach the test database only after InitializeAsync has run.
 */
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Tests;

/// <summary>
/// A fresh copy of the Gestores stand-in database (stubs/gestores schema.sql and seed.sql) for one
/// test class, on the server that stubs/start runs; GESTORES_STUB_HOST and GESTORES_STUB_PORT
/// point at it.
/// </summary>
public sealed class GestoresDatabase : IAsyncLifetime
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name can be used unquoted in the
    /// create and drop statements.
    /// </summary>
    private readonly string _name = "gestores_test_" + Guid.NewGuid().ToString("N");

    public GestoresSettings Settings { get; private set; } = new();

    public async Task InitializeAsync()
    {
        Settings = new GestoresSettings
        {
            Host = Environment.GetEnvironmentVariable("GESTORES_STUB_HOST") ?? "127.0.0.1",
            Port = int.Parse(Environment.GetEnvironmentVariable("GESTORES_STUB_PORT") ?? "5544"),
            Database = "postgres",
            Username = "gestores",
            Password = "gestores",
            Branch = 1,
            CadastroBranch = 1,
        };
        // A database cannot be created from a connection to itself, so this runs against postgres
        // and the connection closes before Settings is switched.
        await using (var admin = new NpgsqlConnection(Settings.ToConnectionString()))
        {
            await admin.ExecuteAsync($"create database {_name}");
        }

        Settings = Settings with { Database = _name };
        var stubs = Path.Combine(FindRoot(), "stubs", "gestores");
        // Both scripts are joined into one command text, with the seed rows placed after the
        // schema that defines their tables.
        await ExecuteAsync(File.ReadAllText(Path.Combine(stubs, "schema.sql")) + File.ReadAllText(Path.Combine(stubs, "seed.sql")));
    }

    public async Task DisposeAsync()
    {
        // Releases pooled connections that the tests left open to the test database, and "with
        // (force)" ends any sessions still attached, so the drop can go through.
        NpgsqlConnection.ClearAllPools();
        await using var admin = new NpgsqlConnection((Settings with { Database = "postgres" }).ToConnectionString());
        await admin.ExecuteAsync($"drop database if exists {_name} with (force)");
    }

    public async Task ExecuteAsync(string sql, object? parameters = null)
    {
        await using var connection = new NpgsqlConnection(Settings.ToConnectionString());
        await connection.ExecuteAsync(sql, parameters);
    }

    public async Task<T> ScalarAsync<T>(string sql, object? parameters = null)
    {
        await using var connection = new NpgsqlConnection(Settings.ToConnectionString());
        // For reference types, a null result (no row, or SQL NULL) throws with the SQL as its
        // message, so callers never receive null.
        return await connection.ExecuteScalarAsync<T>(sql, parameters) ?? throw new InvalidOperationException(sql);
    }

    /// <summary>
    /// Walks up from the test binaries' folder until it finds Core.slnx, and throws once Parent is
    /// null at the file system root.
    /// </summary>
    public static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Core.slnx")))
        {
            folder = folder.Parent ?? throw new DirectoryNotFoundException("Core.slnx");
        }

        return folder.FullName;
    }
}
