/*
 * Version 56 step with an empty rename map, so it only advances the version.
 */
namespace SlabImporter.Models.Conversion
{
    class Slab56 : SlabConversion
    {
        public Slab56()
        {
            version = 56;
        }
    }
}
