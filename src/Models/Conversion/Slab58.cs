/*
 * Version 58 step with an empty rename map, so it only advances the version.
 */
namespace SlabImporter.Models.Conversion
{
    public class Slab58 : SlabConversion
    {
        public Slab58()
        {
            version = 58;
        }
    }
}
