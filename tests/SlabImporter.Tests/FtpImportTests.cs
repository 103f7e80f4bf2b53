/*
 * Runs the version-61 import with an FTP URL as the connection's data directory, against the
 * process-wide FtpServer. It checks both the database row and the files that arrive under the
 * server root. The Import helper builds one slab with the given data files, imports it, and
 * returns the slab's id together with any matching Slabs rows, so success and failure are judged
 * from the same pair.
 */
using SlabImporter.ViewModels;
using Xunit;

namespace SlabImporter.Tests;

/// <summary>J12: the import into an FTP data directory, against a real FTP server.</summary>
public class FtpImportTests
{
    static (string Id, List<object[]> Rows) Import(string database, string ftpPassword, Dictionary<string, string> files)
    {
        TestSettings.Reset();
        var folder = SlabFiles.NewFolder();
        var id = Guid.NewGuid().ToString();
        var file = SlabFiles.Write(Path.Combine(folder, "a.slab"), new Dictionary<string, string>
        {
            ["Version"] = "61", ["UniqueID"] = id, ["InventoryID"] = "F-1", ["Brand"] = "7", ["ParentSlabUID"] = ""
        }, files);
        // Only the slabs parent folder is made here. Each slab's own folder beneath it is not.
        Directory.CreateDirectory(Path.Combine(FtpServer.Root, "slabs"));

        using (var viewModel = new MainViewModel(new List<string> { file }))
        {
            var connection = StandIn.Connection(StandIn.Database(database, 61), $"ftp://127.0.0.1:{FtpServer.Port}/slabs");
            connection.FTPUsername = FtpServer.User;
            connection.FTPPassword = ftpPassword;
            viewModel.AddConnection(connection);
            // The list that Import returns is ignored. The outcome is read from the rows and the
            // files on the server.
            viewModel.Import();
        }
        TestSettings.Reset();
        return (id, StandIn.Query(database, $"SELECT InventoryID FROM Slabs WHERE SlabID = '{id}'"));
    }

    [Fact]
    public void J12_ImportUploadsTheSlabsFilesToItsFolderOnTheFtpServer()
    {
        var (id, rows) = Import("J12", FtpServer.Password, new Dictionary<string, string> { ["image.jpg"] = "jpeg", ["Trace.xml"] = "<trace />" });

        Assert.Single(rows);
        Assert.Equal("jpeg", File.ReadAllText(Path.Combine(FtpServer.Root, "slabs", id, "image.jpg")));
        Assert.Equal("<trace />", File.ReadAllText(Path.Combine(FtpServer.Root, "slabs", id, "Trace.xml")));
    }

    [Fact]
    public void J12_AWrongFtpPasswordFailsTheSlabAndLeavesNoRow()
    {
        // With a wrong FTP password, no folder appears for the slab and no row is kept. A failed
        // upload therefore leaves nothing half-written in either place.
        var (id, rows) = Import("J12_wrong", "wrong", new Dictionary<string, string> { ["image.jpg"] = "jpeg" });

        Assert.Empty(rows);
        Assert.False(Directory.Exists(Path.Combine(FtpServer.Root, "slabs", id)));
    }
}
