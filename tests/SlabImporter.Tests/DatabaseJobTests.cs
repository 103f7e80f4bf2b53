/*
 * Exercises the jobs that touch SQL Server end to end. Each test makes a named database through
 * StandIn.Database with a schema version (50 or 61) and points a ConnectionString at it. It then
 * drives MainViewModel or the static helpers and reads rows back with StandIn.Query to check what
 * was written. Slab archives are built on disk with SlabFiles from the Slab61, Slab50 and
 * DataFiles templates, so each version's slabtribute names are fixed in one place. Tests that load
 * MainViewModel are wrapped in TestSettings.Reset calls, because the view model keeps added
 * connections in user settings that would otherwise carry over into the next test.
 */
using Microsoft.Data.SqlClient;
using SlabImporter.Models;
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

        // The third argument gives a wrong password, so opening must fail. Checking for the exact
        // error number, rather than accepting any SqlException, keeps an unreachable server from
        // passing as a refused login.
        var error = Assert.Throws<SqlException>(() =>
        {
            using var connection = new SqlConnection(StandIn.Connection(database, "", "wrong").SQLConnectionString);
            connection.Open();
        });
        Assert.Equal(18456, error.Number);

        // ListDatabases is given the names to hide. Because master is among them, it must not be
        // listed, while the test's own database must be.
        var databases = ConnectionViewModel.ListDatabases(StandIn.Connection(database, "").SQLConnectionString, new[] { "master", "tempdb", "model", "msdb" });
        Assert.Contains("J4", databases);
        Assert.DoesNotContain("master", databases);
    }

    [Fact]
    public void J7_ValidateCreatesTheImporterTablesOnceAndKeepsTheirRows()
    {
        var database = StandIn.Database("J7", 50);
        var connection = StandIn.Connection(database, "").SQLConnectionString;

        // Validate runs twice with a row inserted in between. The second call must find the
        // Importer tables already present and leave them alone, so the row survives and no table
        // is made twice.
        Assert.True(DBCheck.Validate(connection));
        StandIn.Query(database, "INSERT INTO [Importer].[Companies] (CompanyID, CompanyName, BrandIDs) VALUES ('0f8fad5b-d9cb-469f-a165-70867728950e', 'Stone Co', '7')");
        Assert.True(DBCheck.Validate(connection));

        // Ordering by TABLE_NAME makes the comparison fixed: exactly Companies and
        // PropertyConversion exist in the Importer schema.
        Assert.Equal(new[] { "Companies", "PropertyConversion" },
            StandIn.Query(database, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Importer' ORDER BY TABLE_NAME").Select(row => (string)row[0]));
        Assert.Equal("Stone Co", StandIn.Query(database, "SELECT CompanyName FROM [Importer].[Companies]").Single()[0]);
    }

    /// <summary>
    /// Uses the version-61 names: Width$Actual and Length$Actual, ParentSlabUID, and usable area
    /// held as UsableA/UsableD slabtributes. Keys follow the Name:Type:flags form that
    /// SlabFiles.Write parses, so "Width$Actual:Numeric" becomes slabtribute Width$Actual of type
    /// Numeric.
    /// </summary>
    static Dictionary<string, string> Slab61(string id, string inventoryID) => new()
    {
        ["Version"] = "61", ["UniqueID"] = id, ["InventoryID"] = inventoryID, ["SourceID"] = "", ["Brand"] = "7", ["Lot"] = "L1",
        ["Width$Actual:Numeric"] = "120", ["Length$Actual:Numeric"] = "60", ["ParentSlabUID"] = "", ["Status"] = "Sold",
        ["UsableA:Numeric"] = "100", ["UsableD:Numeric"] = "50"
    };

    /// <summary>
    /// Version 2.2 with Width, Length and Thickness all present reads as version 50 (see
    /// RuleTests). Notes carries the c flag, so it is written as a custom slabtribute, which J11
    /// later finds in CustomSlabtributes.
    /// </summary>
    static Dictionary<string, string> Slab50(string id, string inventoryID) => new()
    {
        ["Version"] = "2.2", ["UniqueID"] = id, ["InventoryID"] = inventoryID, ["SourceID"] = "", ["Brand"] = "7", ["Lot"] = "L2",
        ["Width:Numeric"] = "110", ["Length:Numeric"] = "55", ["Thickness:Numeric"] = "3", ["Status"] = "Sold", ["Notes:TextBlob:c"] = "veined"
    };

    /// <summary>
    /// A property, so every read builds a fresh dictionary. The comma-culture test relies on this
    /// when it replaces UsableArea.xml in its own copy without touching the files of other slabs.
    /// </summary>
    static Dictionary<string, string> DataFiles => new()
    {
        ["image.jpg"] = "jpeg", ["Thumbnail.png"] = "png", ["locationMarks.xml"] = "<marks />",
        ["UsableArea.xml"] = SlabFiles.UsableAreaXml((10, 20, 30, 40), (50, 60, 70, 80))
    };

    [Fact]
    public void J8_SlabsAreConvertedToEachDatabasesVersionAndTheOthersListedApart()
    {
        // Reset on both sides, because AddConnection saves connections into the user settings.
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var files = new List<string>
        {
            SlabFiles.Write(Path.Combine(folder, "a.slab"), Slab61(Guid.NewGuid().ToString(), "A-1"), DataFiles),
            SlabFiles.Write(Path.Combine(folder, "b.slab"), Slab50(Guid.NewGuid().ToString(), "B-1"), DataFiles),
            SlabFiles.Write(Path.Combine(folder, "c.slab"), new Dictionary<string, string> { ["Version"] = "70", ["InventoryID"] = "C-1" })
        };
        using var viewModel = new MainViewModel(files);

        // The first connection converts every loaded slab to version 50: A-1 steps down from 61
        // and B-1 is already 50. C-1 at version 70 has no conversion step, so it is shown apart in
        // the "Can't be converted" group.
        viewModel.AddConnection(StandIn.Connection(StandIn.Database("J8_50", 50), folder));
        Assert.Equal(new[] { "A-1", "B-1" }, viewModel.SlabGroups[0].Slabs.Select(slab => slab.InventoryID).Order());
        Assert.All(viewModel.SlabGroups[0].Slabs, slab => Assert.Equal(50, slab.Slab.Version));
        // Stepping A-1 down renames Width$Actual to Width, the version-50 name.
        Assert.True(viewModel.Slabs.Single(slab => slab.InventoryID == "A-1").Slabtributes.ContainsKey("Width"));
        var apart = Assert.Single(viewModel.SlabGroups.Single(group => group.Title == "Can't be converted").Slabs);
        Assert.Equal("C-1", apart.InventoryID);

        // A second connection, to a version-61 database, converts the same slabs upward again.
        viewModel.AddConnection(StandIn.Connection(StandIn.Database("J8_61", 61), folder));
        Assert.All(viewModel.SlabGroups[0].Slabs, slab => Assert.Equal(61, slab.Slab.Version));
        var upgraded = viewModel.Slabs.Single(slab => slab.InventoryID == "B-1");
        // B-1's UsableArea.xml held two areas with A 10 and 50. After the upgrade one area with A
        // 50 remains, and that value is mirrored into the UsableA slabtribute as "50".
        Assert.Equal("110", upgraded.GetSlabtributeAsText("Width$Actual"));
        Assert.Equal(50, upgraded.UsableAreas.Single().A);
        Assert.Equal("50", upgraded.GetSlabtributeAsText("UsableA"));
        TestSettings.Reset();
    }

    [Fact]
    public void J9_CompaniesAndTheirConversionsAreSavedAndLoadAgain()
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var file = SlabFiles.Write(Path.Combine(folder, "a.slab"), Slab61(Guid.NewGuid().ToString(), "A-1"), DataFiles);
        // The first view model creates a company, maps two conversions and saves them. The second
        // view model reloads them from the database.
        using (var viewModel = new MainViewModel(new List<string> { file }))
        {
            viewModel.AddConnection(StandIn.Connection(StandIn.Database("J9", 61), folder));
            viewModel.SelectedSlab = viewModel.SlabGroups[0].Slabs[0];
            var custom = viewModel.CreateCustomConversionViewModel();

            // AddCompany returns false for a name that already exists, so the second call adds
            // nothing.
            Assert.True(custom.AddCompany("Stone Co"));
            Assert.False(custom.AddCompany("Stone Co"));
            custom.BrandCompany = custom.Companies.Single(company => company.Name == "Stone Co");
            var inventoryID = custom.Conversions.Single(conversion => conversion.Name == "InventoryID");
            inventoryID.ConversionType = ConversionType.Script;
            // The script sees value (the slab's own InventoryID) and slabtributes by name. For A-1
            // with Lot L1 it yields "A-1-L1", which the second block checks.
            inventoryID.Conversion.Script = "value + '-' + slabtributes.Lot";
            var lot = custom.Conversions.Single(conversion => conversion.Name == "Lot");
            lot.ConversionType = ConversionType.Slabtribute;
            lot.RemoteSlabtribute = lot.ValidConversions.Single(slabtribute => slabtribute.Definition.Name == "Brand");
            // SourceID and Area$Actual are never offered for mapping.
            Assert.DoesNotContain(custom.Conversions, conversion => conversion.Name is "SourceID" or "Area$Actual");
            custom.Save();
        }

        // A fresh view model restores the saved connection from settings. Companies come back from
        // the database's Importer tables through LoadCompanies.
        using (var viewModel = new MainViewModel(new List<string> { file }))
        {
            // Passwords are not remembered here (DPAPI is Windows-only): type it in again.
            viewModel.SelectedConnection.Password = StandIn.Password;
            viewModel.LoadCompanies();
            var company = Assert.Single(viewModel.Companies);
            // The saved company keeps one brand id, 7, which is the Brand of the slab selected
            // when the company was added.
            Assert.Equal(new[] { "7" }, company.BrandIDS);
            var inventoryID = company.CustomConversions.Single(conversion => conversion.LocalDefinition.Name == "InventoryID");
            Assert.Equal(ConversionType.Script, inventoryID.ConversionType);
            Assert.True(inventoryID.RunScript("A-1", viewModel.Slabs[0].Slabtributes.Values.ToList(), out var output));
            Assert.Equal("A-1-L1", output);
            var lot = company.CustomConversions.Single(conversion => conversion.LocalDefinition.Name == "Lot");
            Assert.Equal((ConversionType.Slabtribute, "Brand"), (lot.ConversionType, lot.RemoteDefinition.Name));
            // Brand itself was never edited, so it stays Default even though Lot now reads from
            // it.
            Assert.Equal(ConversionType.Default, company.CustomConversions.Single(conversion => conversion.LocalDefinition.Name == "Brand").ConversionType);

            viewModel.SelectedSlab = viewModel.SlabGroups[0].Slabs[0];
            var custom = viewModel.CreateCustomConversionViewModel();
            Assert.Equal("Stone Co", custom.BrandCompany.Name);
            // Removing the selected brand company deletes it from the database, so the reload
            // finds none.
            custom.RemoveCompanyCommand.Execute(null);
            viewModel.LoadCompanies();
            Assert.Empty(viewModel.Companies);
        }
        TestSettings.Reset();
    }

    [Fact]
    public void J11_ImportWritesEachVersionsRowsAndMovesTheDataFiles()
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var data = Path.Combine(folder, "data");
        var id61 = Guid.NewGuid().ToString();
        var idUpgraded = Guid.NewGuid().ToString();
        var idGone = Guid.NewGuid().ToString();
        // gone.slab is loaded and then deleted before Import, so reading its data files fails
        // during the import. Import returns only the slabs it could not write. The two that
        // succeeded leave Slabs, which is why a single slab remains.
        var goneFile = SlabFiles.Write(Path.Combine(folder, "gone.slab"), Slab61(idGone, "G-1"), DataFiles);
        using (var viewModel = new MainViewModel(new List<string> { SlabFiles.Write(Path.Combine(folder, "a.slab"), Slab61(id61, "A-1"), DataFiles),
            SlabFiles.Write(Path.Combine(folder, "d.slab"), Slab50(idUpgraded, "D-1"), DataFiles), goneFile }))
        {
            viewModel.AddConnection(StandIn.Connection(StandIn.Database("J11_61", 61), data));
            File.Delete(goneFile);
            Assert.Equal(Guid.Parse(idGone), Assert.Single(viewModel.Import()).UniqueID);
            Assert.Single(viewModel.Slabs);
        }
        // D-1 was a version-50 slab and was upgraded to 61 on its way into the Slabs table.
        Assert.Single(StandIn.Query("J11_61", $"SELECT SlabID FROM Slabs WHERE SlabID = '{idUpgraded}'"));
        Assert.Empty(StandIn.Query("J11_61", $"SELECT SlabID FROM Slabs WHERE SlabID = '{idGone}'"));
        var row = StandIn.Query("J11_61", $"SELECT InventoryID, SourceID, Brand, Status, [Width$Actual], UsableA, UsableD FROM Slabs WHERE SlabID = '{id61}'").Single();
        // This row shows what import does to A-1. InventoryID is replaced and the slab's own A-1
        // moves into SourceID, Status Sold becomes In stock, and numeric slabtributes come back as
        // floats (120.0). Compare the version-50 run below, where IncrementInventoryIDDisabled is
        // set.
        Assert.Equal(new object[] { "1000", "A-1", "7", "In stock", 120.0, 100.0, 50.0 }, row);
        // Data files are copied into a folder named by the slab's UniqueID under the connection's
        // data directory.
        Assert.Equal("jpeg", File.ReadAllText(Path.Combine(data, id61, "image.jpg")));
        Assert.Equal("<marks />", File.ReadAllText(Path.Combine(data, id61, "locationMarks.xml")));

        TestSettings.Reset();
        var id50 = Guid.NewGuid().ToString();
        var idFailed = Guid.NewGuid().ToString();
        var failedFile = SlabFiles.Write(Path.Combine(folder, "c.slab"), Slab50(idFailed, "C-1"), DataFiles);
        using (var viewModel = new MainViewModel(new List<string> { SlabFiles.Write(Path.Combine(folder, "b.slab"), Slab50(id50, "B-1"), DataFiles), failedFile }))
        {
            var database = StandIn.Database("J11_50", 50);
            // With this extended property set, imported slabs keep their own InventoryID. Row B-1
            // below shows it in both InventoryID and SourceID.
            StandIn.Query(database, "UPDATE StandIn_ExtendedProperties SET Value = 'True' WHERE Name = 'IncrementInventoryIDDisabled'");
            viewModel.AddConnection(StandIn.Connection(database, data));
            File.Delete(failedFile);

            Assert.Equal("C-1", Assert.Single(viewModel.Import()).InventoryID);
            // The failed slab is regrouped under "Failed to import" so the user can see it.
            Assert.Equal("C-1", Assert.Single(viewModel.SlabGroups.Single(group => group.Title == "Failed to import").Slabs).InventoryID);
        }
        Assert.Single(StandIn.Query("J11_50", $"SELECT SlabID FROM Slabs WHERE SlabID = '{id50}'"));
        Assert.Empty(StandIn.Query("J11_50", $"SELECT SlabID FROM Slabs WHERE SlabID = '{idFailed}'"));
        // Version 50 spreads a slab over several tables keyed by SlabUID: plain slabtributes in
        // Slabtributes, custom ones such as Notes in CustomSlabtributes, and one SlabUsableAreas
        // row per area (two here, from DataFiles).
        Assert.Equal(new object[] { "B-1", "B-1", "In stock", 110.0 }, StandIn.Query("J11_50", $"SELECT InventoryID, SourceID, Status, Width FROM Slabtributes WHERE SlabUID = '{id50}'").Single());
        Assert.Equal("veined", StandIn.Query("J11_50", $"SELECT Notes FROM CustomSlabtributes WHERE SlabUID = '{id50}'").Single()[0]);
        Assert.Equal(2, StandIn.Query("J11_50", $"SELECT A FROM SlabUsableAreas WHERE SlabUID = '{id50}'").Count);
        Assert.True(File.Exists(Path.Combine(data, id50, "Thumbnail.png")));
        TestSettings.Reset();
    }

    [Fact]
    public void J11_UnderACommaCultureEachVersionsFractionalUsableAreaIsStored()
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var data = Path.Combine(folder, "data");
        var (id50, id61) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var files50 = DataFiles;
        // Only version 50 takes its areas from UsableArea.xml. Version 61 gets its fraction
        // through the UsableA slabtribute instead.
        files50["UsableArea.xml"] = SlabFiles.UsableAreaXml((10.5, 20, 30, 40));
        var slab61 = Slab61(id61, "A-1");
        slab61["UsableA:Numeric"] = "100.5";
        // Disposed at the end of the method, so loading, converting and importing all run with a
        // comma decimal separator. Any step that formatted or parsed 10.5 or 100.5 with the
        // current culture would store a different value.
        using var comma = new CommaCulture();

        // Each version gets its own view model and database, so the two imports cannot affect each
        // other. Each import must report no failed slabs.
        foreach (var (version, slab, files) in new[] { (50, Slab50(id50, "B-1"), files50), (61, slab61, DataFiles) })
        {
            using var viewModel = new MainViewModel(new List<string> { SlabFiles.Write(Path.Combine(folder, $"{version}.slab"), slab, files) });
            viewModel.AddConnection(StandIn.Connection(StandIn.Database($"J11_comma{version}", version), data));
            Assert.Empty(viewModel.Import());
        }

        Assert.Equal(10.5, StandIn.Query("J11_comma50", $"SELECT A FROM SlabUsableAreas WHERE SlabUID = '{id50}'").Single()[0]);
        Assert.Equal(100.5, StandIn.Query("J11_comma61", $"SELECT UsableA FROM Slabs WHERE SlabID = '{id61}'").Single()[0]);
        TestSettings.Reset();
    }
}
