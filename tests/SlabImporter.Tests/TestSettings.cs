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

/// <summary>Sets a culture that writes 10,5 for ten and a half, and puts the old one back when disposed.</summary>
sealed class CommaCulture : IDisposable
{
    readonly System.Globalization.CultureInfo previous = System.Globalization.CultureInfo.CurrentCulture;

    public CommaCulture()
    {
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = ",";
        culture.NumberFormat.NumberGroupSeparator = ".";
        System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    public void Dispose() => System.Globalization.CultureInfo.CurrentCulture = previous;
}
