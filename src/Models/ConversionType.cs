/*
 * Property conversion kinds. An InventoryID conversion marked Default still gets a generated ID.
 */
namespace SlabImporter.Models
{
    public enum ConversionType
    {
        Default,
        Slabtribute,
        Script
    }
}
