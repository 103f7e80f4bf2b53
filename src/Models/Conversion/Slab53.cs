/*
 * Version 53 step; with no renames, Apply and Unapply change no attributes.
 */
namespace SlabImporter.Models.Conversion
{
    class Slab53 : SlabConversion
    {
        public Slab53()
        {
            version = 53;
        }
    }
}
