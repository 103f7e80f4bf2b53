/*
 * Version 59 step; with no renames, Apply and Unapply change no attributes.
 */
namespace SlabImporter.Models.Conversion
{
    public class Slab59 : SlabConversion
    {
        public Slab59()
        {
            version = 59;
        }
    }
}
