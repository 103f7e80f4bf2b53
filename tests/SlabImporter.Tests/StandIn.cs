using Microsoft.Data.SqlClient;
using SlabImporter.Models;
using SqlServerStandIn;

namespace SlabImporter.Tests;

/// <summary>The SQL Server stand-in from stubs/, started once on 127.0.0.1 for the whole run.</summary>
static class StandIn
{
    public const string User = "importer";
    public const string Password = "secret";
    /// <summary>
    /// Lazy's default thread-safe mode means parallel tests still share a single started server.
    /// </summary>
    static readonly Lazy<TdsServer> server = new(() =>
    {
        var server = new TdsServer(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid()), User, Password);
        // The SLABS instance name matches the DataSource that Connection builds, which names no
        // port.
        server.Start(0, "SLABS");
        return server;
    });

    /// <summary>A new slab database at version 50 or 61, with the given name.</summary>
    public static string Database(string name, int version)
    {
        var schema = Path.Combine(AppContext.BaseDirectory, "Schema");
        // Common.sql is prepended, so both version scripts run after the shared objects exist.
        server.Value.AddDatabase(name, File.ReadAllText(Path.Combine(schema, "Common.sql")) + File.ReadAllText(Path.Combine(schema, $"Slabs{version}.sql")));
        return name;
    }

    public static ConnectionString Connection(string database, string dataDirectory, string password = Password) => new ConnectionString
    {
        ConnectionName = database,
        DataSource = @"127.0.0.1\SLABS",
        Username = User,
        Password = password,
        Database = database,
        DataDirectory = dataDirectory
    };

    public static List<object[]> Query(string database, string sql)
    {
        using var connection = new SqlConnection(Connection(database, "").SQLConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            // GetValues fills values in column order, returning DBNull for SQL NULLs.
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }
}
