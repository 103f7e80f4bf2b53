namespace SlabImporter.Models
{
    /// <summary>
    /// Classifies a change.
    /// </summary>
    public enum ChangeType
    {
        Bug,
        Feature,
        Enhancement
    }
}
