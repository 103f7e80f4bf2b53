/*
 * Version 52 step with an empty rename map, so it only advances the version.
 */
namespace SlabImporter.Models.Conversion
{
    class Slab52 : SlabConversion
    {
        public Slab52()
        {
            version = 52;
        }
    }
}
