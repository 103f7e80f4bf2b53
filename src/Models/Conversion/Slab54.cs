/*
 * Version 54 step with an empty rename map, so it only advances the version.
 */
namespace SlabImporter.Models.Conversion
{
    class Slab54 : SlabConversion
    {
        public Slab54()
        {
            version = 54;
        }
    }
}
