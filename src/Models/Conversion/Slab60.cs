/*
 * Version 60 conversion that renames Area and UsableArea to suffixed keys. It also copies the
 * LocationMarks attribute into the slab's LocationMarks property on upgrade, and back again on
 * downgrade.
 */
namespace SlabImporter.Models.Conversion
{
    using System.Collections.Generic;
    using System.Linq;

    public class Slab60 : SlabConversion
    {
        public Slab60()
        {
            version = 60;
            PropertyNames = new Dictionary<string, string>() { { "Area", "Area$Actual" }, { "UsableArea", "Area$Usable" } };
        }

        public override bool Apply(Slab slab)
        {
            // The copy happens before renaming; if the attribute is missing, the property is set
            // to null.
            slab.LocationMarks = slab.Slabtributes.ContainsKey("LocationMarks") ? slab.Slabtributes["LocationMarks"].Value.ToString() : null;
            return base.Apply(slab);
        }

        public override bool Unapply(Slab slab)
        {
            var locationMarks = slab.Slabtributes.FirstOrDefault(slabtribute => slabtribute.Value.Definition.Name == "LocationMarks");
            // FirstOrDefault on a dictionary returns a default pair with a null Key when nothing
            // matches, so this test means no attribute was found.
            if (!string.IsNullOrEmpty(locationMarks.Key))
            {
                locationMarks.Value.Value = slab.LocationMarks;
            }

            return base.Unapply(slab);
        }
    }
}
