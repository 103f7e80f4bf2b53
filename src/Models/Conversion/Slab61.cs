/*
 * Version 61 step with an empty rename map, so it only advances the version.
 */
namespace SlabImporter.Models.Conversion
{
    public class Slab61 : SlabConversion
    {
        public Slab61()
        {
            version = 61;
        }
    }
}
