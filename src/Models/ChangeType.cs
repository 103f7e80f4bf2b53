/*
 * Classifies a change as a bug, feature or enhancement, using fixed integer codes.
 */
namespace SlabImporter.Models
{
    public enum ChangeType
    {
        Bug = 0,
        Feature = 1,
        Enhancement = 2
    }
}
