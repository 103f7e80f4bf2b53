/*
 * Covers opening slab and slabpack files, persisting connections in user settings, and the script
 * editor's before and after text. Files are built with SlabFiles and passed to MainViewModel as a
 * list of paths. Settings are reset around the tests that save them.
 */
using SlabImporter.Models;
using SlabImporter.Properties;
using SlabImporter.ViewModels;
using Xunit;

namespace SlabImporter.Tests;

/// <summary>The jobs that run without a server: J1, J3 and J10.</summary>
public class ProgramJobTests
{
    [Fact]
    public void J1_OpensSlabsAndTheSlabsInsideSlabpacksAndDropsOtherArguments()
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        // Version 3.3 reads as 60. This slab keeps its usable area in the UsableA/UsableRotation
        // slabtributes rather than in a file, and its location marks in an entry.
        var a = SlabFiles.Write(Path.Combine(folder, "a.slab"),
            new Dictionary<string, string> { ["Version"] = "3.3", ["InventoryID"] = "A-1", ["UsableA"] = "10", ["UsableRotation"] = "5" },
            new Dictionary<string, string> { ["locationMarks.xml"] = "<marks />" });
        // Version 2.2 with Width, Length and Thickness reads as 50. Its areas come from
        // UsableArea.xml and its location marks from the LocationMarks slabtribute.
        var b1 = SlabFiles.Write(Path.Combine(folder, "b1.slab"),
            new Dictionary<string, string> { ["Version"] = "2.2", ["Inventory ID"] = "B-1", ["Width"] = "100", ["Length"] = "50", ["Thickness"] = "3", ["LocationMarks"] = "m1" },
            new Dictionary<string, string> { ["UsableArea.xml"] = SlabFiles.UsableAreaXml((1, 2, 3, 4), (5, 6, 7, 8)) });
        var b2 = SlabFiles.Write(Path.Combine(folder, "b2.slab"), new Dictionary<string, string> { ["Version"] = "57", ["InventoryID"] = "B-2" });
        var pack = SlabFiles.Pack(Path.Combine(folder, "b.SLABPACK"), b1, b2);
        // Deleting the loose copies proves that b1 and b2 are read from inside the pack.
        File.Delete(b1);
        File.Delete(b2);
        // notes.txt is neither a slab nor a slabpack and must be dropped, which leaves three
        // slabs.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a slab");

        using var viewModel = new MainViewModel(new List<string> { a, pack, Path.Combine(folder, "notes.txt") });

        Assert.Equal(3, viewModel.Slabs.Count);
        var slabA = viewModel.Slabs.Single(slab => slab.InventoryID == "A-1");
        Assert.Equal(60, slabA.Version);
        Assert.Equal("<marks />", slabA.LocationMarks);
        Assert.Equal(10, slabA.UsableAreas.Single().A);
        Assert.Equal(5, slabA.UsableAreas.Single().Rotation);
        // This version-50 slab names the slabtribute "Inventory ID", so the test looks it up by
        // that text.
        var slabB1 = viewModel.Slabs.Single(slab => slab.GetSlabtributeAsText("Inventory ID") == "B-1");
        Assert.Equal(50, slabB1.Version);
        Assert.Equal("m1", slabB1.LocationMarks);
        Assert.Equal(new double[] { 1, 5 }, slabB1.UsableAreas.Select(area => area.A));
        // CenterY comes from the Center/y element, which UsableAreaXml always writes as 2.
        Assert.Equal(2, slabB1.UsableAreas[0].CenterY);
        Assert.Equal(57, viewModel.Slabs.Single(slab => slab.InventoryID == "B-2").Version);
        // With no connection, every slab sits in a single group.
        Assert.Equal(3, Assert.Single(viewModel.SlabGroups).Slabs.Count);
    }

    [Fact]
    public void J1_ReadsAnOldSlabsUsableAreaFileAndDotNumbersUnderACommaCulture()
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var dotted = SlabFiles.Write(Path.Combine(folder, "a.slab"), new Dictionary<string, string> { ["Version"] = "3.3", ["InventoryID"] = "A-1", ["UsableA"] = "10.5" });
        // old.slab has no slabtributes at all, only a usable-area file whose first A is 1.5.
        var old = SlabFiles.Write(Path.Combine(folder, "old.slab"), new Dictionary<string, string>(),
            new Dictionary<string, string> { ["UsableArea.xml"] = SlabFiles.UsableAreaXml((1.5, 2, 3, 4), (5, 6, 7, 8)) });
        // Only loading runs under the comma culture; the files already hold dot numbers such as
        // 10.5, which must still read as ten and a half.
        using var comma = new CommaCulture();

        using var viewModel = new MainViewModel(new List<string> { dotted, old });

        var slabA = viewModel.Slabs.Single(slab => slab.InventoryID == "A-1");
        Assert.Equal((60, 10.5), (slabA.Version, slabA.UsableAreas.Single().A));
        Assert.Equal(new[] { 1.5, 5 }, viewModel.Slabs.Single(slab => slab != slabA).UsableAreas.Select(area => area.A));
    }

    [Fact]
    public void J3_KeepsConnectionsAndRestoresTheLastOneUsed()
    {
        TestSettings.Reset();
        var database = StandIn.Database("J3", 61);
        using (var viewModel = new MainViewModel(new List<string>()))
        {
            viewModel.AddConnection(Connection("First", database));
            viewModel.AddConnection(Connection("Second", database));
            Assert.Equal("Second", viewModel.SelectedConnection.ConnectionName);
            // This selection, made before disposal, is what must come back as the last connection
            // used.
            viewModel.SelectedConnection = viewModel.Connections[0];
        }

        // Reload rereads the stored settings, so LocalUserSettings sees what was saved rather than
        // values held in memory.
        Settings.Default.Reload();
        var restored = new LocalUserSettings();
        Assert.Equal(new[] { "First", "Second" }, restored.LocalConnections.Select(connection => connection.ConnectionName));
        Assert.Equal("First", restored.LocalConnection.ConnectionName);
        Assert.Equal("SLABS", restored.LocalConnection.InstanceName);
        Assert.Equal("J3", restored.LocalConnection.Database);

        using (var viewModel = new MainViewModel(new List<string>()))
        {
            // The restored selection is First, so removing it leaves Second selected and alone in
            // the saved list.
            viewModel.RemoveSelectedConnection();
            Assert.Equal("Second", viewModel.SelectedConnection.ConnectionName);
        }

        Settings.Default.Reload();
        Assert.Equal("Second", Assert.Single(new LocalUserSettings().LocalConnections).ConnectionName);
        TestSettings.Reset();
    }

    static ConnectionString Connection(string name, string database)
    {
        var connection = StandIn.Connection(database, "/tmp/slabdata");
        connection.ConnectionName = name;
        return connection;
    }

    [Fact]
    public void J10_ScriptEditorShowsTheValueBeforeAndAfterTheScript()
    {
        // The editor runs the conversion's script on the InventoryID slabtribute with the full
        // list available as slabtributes. Value 123 and Lot L7 therefore give "123-L7".
        var conversion = new PropertyConversion(Guid.NewGuid(), Guid.NewGuid(), new SlabtributeDefinition("InventoryID"))
        {
            ConversionType = ConversionType.Script,
            Script = "value + '-' + slabtributes.Lot"
        };
        var inventoryID = new Slabtribute(new SlabtributeDefinition("InventoryID"), "123");
        var lot = new Slabtribute(new SlabtributeDefinition("Lot"), "L7");
        var editor = new EditorViewModel(conversion, inventoryID, new List<Slabtribute> { inventoryID, lot });

        editor.RunScript();

        Assert.Equal("Before: 123", editor.BeforeText);
        Assert.Equal("After: 123-L7", editor.AfterText);
    }
}
