/*
 * Version 50 conversion that renames five slab attributes from spaced display names to compact
 * keys. For example, "Lot #" becomes "Lot" on upgrade.
 */
using System.Collections.Generic;

namespace SlabImporter.Models.Conversion
{
    public class Slab50 : SlabConversion
    {
        public Slab50()
        {
            version = 50;
            PropertyNames = new Dictionary<string, string>() { { "Lot #", "Lot" }, { "Pixel scale", "PixelScale" }, { "Partial resolution pixel scale", "PartialResolutionPixelScale" }, { "Inventory ID", "InventoryID" }, { "Usable area", "UsableArea" } };
        }
    }
}
