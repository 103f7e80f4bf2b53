/*
 * Pairs a change type with its description text, one entry per change.
 */
namespace SlabImporter.Models;

public class Change
{
    public ChangeType Type;
    public string Description;
}
