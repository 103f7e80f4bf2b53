/*
 * Version 57 step; with no renames, Apply and Unapply change no attributes.
 */
namespace SlabImporter.Models.Conversion
{
    public class Slab57 : SlabConversion
    {
        public Slab57()
        {
            version = 57;
        }
    }
}
