namespace SlabImporter.Models;

public enum ConversionType
{
    Default,
    Slabtribute,
    Script
}

public enum ChangeType
{
    /// <summary>
    /// Explicit numbers keep each member's value if members are reordered.
    /// </summary>
    Bug = 0,
    Feature = 1,
    Enhancement = 2
}
