/*
 * Checks the rules the jobs rest on, using slabs built straight from disk. It covers how a version
 * number is derived from the Version slabtribute, how SlabConverter steps slabs between versions
 * and sets apart those it cannot convert, how a company's custom conversions rewrite a slab's
 * slabtributes or reject it, and how ConnectionString chooses between SQL and integrated login.
 */
using SlabImporter.Commands;
using SlabImporter.Models;
using Xunit;

namespace SlabImporter.Tests;

/// <summary>The rules the jobs rest on: slab versions and their conversion steps, custom conversions, connection strings.</summary>
public class RuleTests
{
    /// <summary>
    /// Each slab gets its own temporary folder, so the shared file name never collides.
    /// </summary>
    static DiskSlab Slab(Dictionary<string, string> slabtributes, Dictionary<string, string> entries = null) =>
        new(SlabFiles.Write(Path.Combine(SlabFiles.NewFolder(), "s.slab"), slabtributes, entries));

    /// <summary>
    /// The rows trace the mapping. 3.3 gives 60 and 3.2 gives 59. 2.4, and 2.1 with only Width,
    /// give 51, while 2.1 with Width, Length and Thickness all present gives 50. 57.9 truncates to
    /// 57, and text that is not a number gives -1.
    /// </summary>
    [Theory]
    [InlineData("3.3", "", 60)]
    [InlineData("3.2", "", 59)]
    [InlineData("2.4", "", 51)]
    [InlineData("2.1", "Width", 51)]
    [InlineData("2.1", "Width Length Thickness", 50)]
    [InlineData("57.9", "", 57)]
    [InlineData("new", "", -1)]
    public void A_slabs_version_comes_from_its_Version_slabtribute(string version, string names, int expected)
    {
        // Each named slabtribute gets the value 1, since only its presence matters.
        var slabtributes = names.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToDictionary(name => name, name => "1");
        slabtributes["Version"] = version;

        Assert.Equal(expected, Slab(slabtributes).Version);
    }

    [Fact]
    public void Conversion_steps_rename_slabtributes_up_and_back_and_refuse_unknown_versions()
    {
        // old has old-style names (Lot #, Inventory ID) and no Version slabtribute, yet it must
        // still convert up to 61.
        var old = Slab(new Dictionary<string, string> { ["Lot #"] = "L1", ["Inventory ID"] = "A-1", ["Width"] = "100", ["LocationMarks"] = "m1" });
        var late = Slab(new Dictionary<string, string> { ["Version"] = "70" });

        // The version-70 slab has no conversion step, so it goes to invalid while old goes to
        // valid.
        SlabConverter.Convert(new List<Slab> { old, late }, 61, out var valid, out var invalid);

        Assert.Equal(new Slab[] { old }, valid);
        Assert.Equal(new Slab[] { late }, invalid);
        Assert.Equal(61, old.Version);
        Assert.Equal(("L1", "A-1", "100"), (old.GetSlabtributeAsText("Lot"), old.InventoryID, old.GetSlabtributeAsText("Width$Actual")));
        Assert.Equal("m1", old.LocationMarks);

        // Converting back down to 50 renames Width$Actual to Width again and leaves Lot as Lot.
        SlabConverter.Convert(new List<Slab> { old }, 50, out valid, out _);

        Assert.Single(valid);
        Assert.Equal(("100", "L1"), (old.GetSlabtributeAsText("Width"), old.GetSlabtributeAsText("Lot")));
        Assert.False(old.Slabtributes.ContainsKey("Width$Actual"));
    }

    [Fact]
    public void Custom_conversions_map_a_brands_slabtributes_and_a_failing_script_rejects_the_slab()
    {
        var mapped = Slab(new Dictionary<string, string> { ["Version"] = "61", ["Brand"] = "7", ["InventoryID"] = "A-1", ["Lot"] = "L1", ["Calibration"] = "Cal A" });
        var broken = Slab(new Dictionary<string, string> { ["Version"] = "61", ["Brand"] = "8", ["InventoryID"] = "B-1" });
        var company = new Company(Guid.NewGuid(), "Stone Co", new List<string> { "7" }, new List<PropertyConversion>());
        company.GetPropertyConversion(new SlabtributeDefinition("InventoryID")).ConversionType = ConversionType.Script;
        company.GetPropertyConversion(new SlabtributeDefinition("InventoryID")).Script = "value + '-' + slabtributes.Lot";
        company.GetPropertyConversion(new SlabtributeDefinition("Lot")).ConversionType = ConversionType.Slabtribute;
        company.GetPropertyConversion(new SlabtributeDefinition("Lot")).RemoteDefinition = new SlabtributeDefinition("Brand");
        company.GetPropertyConversion(new SlabtributeDefinition("Notes"));
        company.GetPropertyConversion(new SlabtributeDefinition("Calibration")).ConversionType = ConversionType.Script;
        // A script that returns null leaves CalibrationName null instead of rejecting the slab.
        company.GetPropertyConversion(new SlabtributeDefinition("Calibration")).Script = "null";
        var other = new Company(Guid.NewGuid(), "Broken Co", new List<string> { "8" }, new List<PropertyConversion>());
        other.GetPropertyConversion(new SlabtributeDefinition("InventoryID")).ConversionType = ConversionType.Script;
        // Brand 8's slab hits a throwing script. That slab alone goes to invalid, while the
        // brand-7 slab is still converted.
        other.GetPropertyConversion(new SlabtributeDefinition("InventoryID")).Script = "throw new Error('no')";

        SlabConverter.ApplyCustomConversions("", new List<Slab> { mapped, broken }, new List<Company> { company, other }, out var valid, out var invalid);

        Assert.Equal(new Slab[] { mapped }, valid);
        Assert.Equal(new Slab[] { broken }, invalid);
        Assert.Equal(("A-1-L1", "7"), (mapped.InventoryID, mapped.GetSlabtributeAsText("Lot")));
        Assert.False(mapped.Slabtributes.ContainsKey("Notes"));
        Assert.Null(mapped.CalibrationName);
    }

    [Fact]
    public void A_connection_with_a_user_needs_a_password_and_builds_a_SQL_login()
    {
        // A Username with no Password makes the connection invalid.
        var connection = new ConnectionString { DataSource = @"srv\SLABS", Database = "Slabs", DataDirectory = "/data", Username = "importer" };
        Assert.False(connection.Valid);

        connection.Password = "secret";
        Assert.True(connection.Valid);
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connection.SQLConnectionString);
        Assert.Equal((@"srv\SLABS", "importer", false), (builder.DataSource, builder.UserID, builder.IntegratedSecurity));

        // An empty Username switches the built connection string to integrated security.
        connection.Username = "";
        Assert.True(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connection.SQLConnectionString).IntegratedSecurity);
    }
}
