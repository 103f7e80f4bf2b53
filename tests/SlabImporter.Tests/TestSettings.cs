using SlabImporter.Properties;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SlabImporter.Tests;

static class TestSettings
{
    /// <summary>Forgets the connections an earlier test or run kept in the user settings.</summary>
    public static void Reset()
    {
        Settings.Default.LocalConnections = string.Empty;
        Settings.Default.LastLocalConnection = string.Empty;
        Settings.Default.Save();
    }
}
