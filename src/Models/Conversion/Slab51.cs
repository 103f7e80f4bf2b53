/*
 * Version 51 conversion that renames Width, Length and Thickness to suffixed keys. After the base
 * rename succeeds, it stores the slab's largest usable area.
 */
using System.Collections.Generic;
using System.Linq;

namespace SlabImporter.Models.Conversion
{
    public class Slab51 : SlabConversion
    {
        public Slab51()
        {
            version = 51;
            PropertyNames = new Dictionary<string, string>() { { "Width", "Width$Actual" }, { "Length", "Length$Actual" }, { "Thickness", "Thickness$Nominal" } };
        }

        public override bool Apply(Slab slab)
        {
            bool applied = base.Apply(slab);

            if (applied)
            {
                // Size is compared by UsableArea.Area; with an empty list FirstOrDefault gives
                // null, and the else branch runs.
                var usableArea = this.GetLargestUsableArea(slab.UsableAreas);
                if (usableArea != null)
                {
                    slab.SetUsableArea(usableArea);
                }
                else
                {
                    this.CalculateUsableArea(slab);
                }
            }

            return applied;
        }

        private void CalculateUsableArea(Slab slab)
        {
        }

        public Slab.UsableArea GetLargestUsableArea(List<Slab.UsableArea> usableAreas)
        {
            // Ties keep list order, because OrderByDescending is a stable sort.
            return usableAreas.OrderByDescending(x => x.Area).FirstOrDefault();
        }

        /// <summary>
        /// Downgrade only reverses the renames; the usable-area attributes written by Apply stay on
        /// the slab.
        /// </summary>
        public override bool Unapply(Slab slab)
        {
            return base.Unapply(slab);
        }
    }
}
