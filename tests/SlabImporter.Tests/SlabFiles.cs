/*
 * Builds slab test files on disk: temporary folders, .slab zips holding a Slabtributes.xml plus
 * any named extra entries, usable-area XML, and .SLABPACK zips that hold whole slab files. Every
 * writer returns the path it wrote, so callers can put its result straight into a file list.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace SlabImporter.Tests;

/// <summary>Writes .slab archives (zip files) the way the slab application lays them out.</summary>
static class SlabFiles
{
    public static string NewFolder()
    {
        // A GUID in the name gives each call its own folder. Nothing here deletes them.
        var folder = Path.Combine(Path.GetTempPath(), "slabtests-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Each slabtribute is "Name" = value, or "Name:Type:flags" where flags may hold c (custom), i (internal), r (read-only).</summary>
    public static string Write(string path, IDictionary<string, string> slabtributes, IDictionary<string, string> entries = null)
    {
        var root = new XElement("SerializedSlabtributes");
        foreach (var (key, value) in slabtributes)
        {
            // "Width$Actual:Numeric" splits into ID Width$Actual, Type Numeric and no flags. A
            // plain key gets type Text32 and all three flags false.
            var parts = key.Split(':');
            var flags = parts.Length > 2 ? parts[2] : "";
            root.Add(new XElement("Slabtributes",
                new XAttribute("ID", parts[0]),
                new XAttribute("Type", parts.Length > 1 ? parts[1] : "Text32"),
                new XAttribute("Internal", flags.Contains('i')),
                new XAttribute("ReadOnly", flags.Contains('r')),
                new XAttribute("Custom", flags.Contains('c')),
                new XElement("Data", value)));
        }

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("Slabtributes.xml").Open()))
            writer.Write(new XDocument(root).ToString());
        // Each entry name becomes a zip entry path, so names such as image.jpg sit at the archive
        // root beside Slabtributes.xml.
        foreach (var (name, content) in entries ?? new Dictionary<string, string>())
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(content);
        }
        return path;
    }

    /// <summary>
    /// XElement writes doubles culture-invariantly, so 10.5 stays "10.5" even under a comma
    /// culture. Rotation is always 0 and Center always (1, 2).
    /// </summary>
    public static string UsableAreaXml(params (double a, double b, double c, double d)[] areas) =>
        new XElement("UsableAreas", areas.Select(area => new XElement("BasicL2D",
            new XElement("A", area.a), new XElement("B", area.b), new XElement("C", area.c), new XElement("D", area.d),
            new XElement("Rotation", 0), new XElement("Center", new XElement("x", 1), new XElement("y", 2))))).ToString();

    public static string Pack(string path, params string[] slabFiles)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var file in slabFiles)
            zip.CreateEntryFromFile(file, Path.GetFileName(file));
        return path;
    }
}
