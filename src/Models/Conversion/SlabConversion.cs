namespace SlabImporter.Models.Conversion
{
    using System.Collections.Generic;

    /// <summary>
    /// Base class for a slab version conversion that by default just renames the properties.
    /// Each version has its own subclass SlabXX, where XX is the version.
    /// </summary>
    public abstract class SlabConversion
    {
        protected int version = -1;
        protected Dictionary<string, string> PropertyNames = new Dictionary<string, string>();

        /// <summary>
        /// Rename the properties by default to upgrade the slab.
        /// </summary>
        /// <param name="slab">The slab</param>
        /// <returns>True when the conversion was applied</returns>
        public virtual bool Apply(Slab slab)
        {
            // This always reports success, even when none of the listed properties exist on the
            // slab.
            this.RenameProperties(slab, true);
            return true;
        }

        /// <summary>
        /// Downgrade the slab
        /// </summary>
        /// <param name="slab">The slab</param>
        /// <returns>True when the conversion was undone</returns>
        public virtual bool Unapply(Slab slab)
        {
            this.RenameProperties(slab, false);
            return true;
        }

        public bool CanConvert(int currentVersion, bool downgrade)
        {
            // A downgrade uses the step whose version equals the current one, and an upgrade uses
            // the next step up. For example, a slab at 50 upgrades through Slab51 and downgrades
            // from 51 through Slab51 as well.
            if (downgrade)
            {
                return currentVersion == version;
            }
            else
            {
                return currentVersion + 1 == version;
            }
        }

        private void RenameProperties(Slab slab, bool upgrade)
        {
            string before = string.Empty;
            string after = string.Empty;

            foreach (var propertyName in this.PropertyNames)
            {
                if (upgrade)
                {
                    this.GetUpgradeName(propertyName, out before, out after);
                }
                else
                {
                    this.GetDowngradeName(propertyName, out before, out after);
                }

                // Keys are compared case-sensitively. If the target name already exists, the
                // source entry is removed and its value discarded, and the existing target is
                // kept.
                if (slab.Slabtributes.ContainsKey(before))
                {
                    var value = slab.Slabtributes[before];
                    slab.Slabtributes.Remove(before);
                    if (!slab.Slabtributes.ContainsKey(after))
                    {
                        // This renames the shared definition object, so anything else holding this
                        // definition sees the new name.
                        value.Definition.Name = after;
                        slab.Slabtributes.Add(after, value);
                    }
                }
            }
        }

        private void GetUpgradeName(KeyValuePair<string, string> propertyNames, out string before, out string after)
        {
            before = propertyNames.Key;
            after = propertyNames.Value;
        }

        private void GetDowngradeName(KeyValuePair<string, string> propertyNames, out string before, out string after)
        {
            // Key and value are swapped so that a downgrade reverses the upgrade rename.
            before = propertyNames.Value;
            after = propertyNames.Key;
        }
    }
}
