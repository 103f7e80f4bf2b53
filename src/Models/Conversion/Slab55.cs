/*
 * Version 55 step; with no renames, Apply and Unapply change no attributes.
 */
namespace SlabImporter.Models.Conversion
{
    class Slab55 : SlabConversion
    {
        public Slab55()
        {
            version = 55;
        }
    }
}
