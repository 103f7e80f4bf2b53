using Microsoft.Data.SqlClient;
using SlabImporter.ViewModels;
using Xunit;

namespace SlabImporter.Tests;

/// <summary>The jobs that reach the database, against the SQL Server stand-in: J4's SQL, J7, J8, J9, J11.</summary>
public class DatabaseJobTests
{
    [Fact]
    public void J4_TheServerRefusesAWrongPasswordAndListsOnlyUserDatabases()
    {
        var database = StandIn.Database("J4", 61);

        var error = Assert.Throws<SqlException>(() =>
        {
            using var connection = new SqlConnection(StandIn.Connection(database, "", "wrong").SQLConnectionString);
            connection.Open();
        });
        Assert.Equal(18456, error.Number);

        var databases = ConnectionViewModel.ListDatabases(StandIn.Connection(database, "").SQLConnectionString, new[] { "master", "tempdb", "model", "msdb" });
        Assert.Contains("J4", databases);
        Assert.DoesNotContain("master", databases);
    }

    [Fact]
    public void J7_ValidateCreatesTheImporterTablesOnceAndKeepsTheirRows()
    {
        var database = StandIn.Database("J7", 50);
        var connection = StandIn.Connection(database, "").SQLConnectionString;

        Assert.True(DBCheck.Validate(connection));
        StandIn.Query(database, "INSERT INTO [Importer].[Companies] (CompanyID, CompanyName, BrandIDs) VALUES ('0f8fad5b-d9cb-469f-a165-70867728950e', 'Stone Co', '7')");
        Assert.True(DBCheck.Validate(connection));

        Assert.Equal(new[] { "Companies", "PropertyConversion" },
            StandIn.Query(database, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Importer' ORDER BY TABLE_NAME").Select(row => (string)row[0]));
        Assert.Equal("Stone Co", StandIn.Query(database, "SELECT CompanyName FROM [Importer].[Companies]").Single()[0]);
    }
}
