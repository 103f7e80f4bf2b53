/*
 * Brings each slab to the database version by stepping it one version at a time through a fixed
 * chain of conversions, upward or downward, and sorts slabs into valid and invalid lists. A
 * separate pass finds the company whose brand IDs include the slab's Brand slabtribute and runs
 * that company's property conversion scripts on the slab. When the brand matches no company, the
 * slab only gets a new inventory ID from the database. When it does, the scripts decide the result
 * and then the slab may get a new ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SlabImporter.Models;
using SlabImporter.Models.Conversion;

namespace SlabImporter.Commands
{
    public static class SlabConverter
    {
        public static void Convert(List<Slab> slabs, int dbVersion, out List<Slab> valid, out List<Slab> invalid)
        {
            // Order matters: FirstOrDefault takes the first converter whose CanConvert accepts the
            // current version and direction.
            var conversions = new List<SlabConversion>
            {
                new Slab50(), new Slab51(), new Slab52(), new Slab53(), new Slab54(), new Slab55(),  new Slab56(), new Slab57(), new Slab58(), new Slab59(), new Slab60(), new Slab61()
            };

            valid = new List<Slab>();
            invalid = new List<Slab>();

            foreach (var slab in slabs)
            {
                // The direction is fixed once per slab. A slab already at dbVersion skips the loop
                // and counts as valid.
                var upgrading = slab.Version < dbVersion;
                // Set when no converter matches or a step fails. This ends the loop, so an
                // unconvertible slab is sorted as invalid instead of looping forever.
                var hitDeadlock = false;
                while (slab.Version != dbVersion && !hitDeadlock)
                {
                    // Version -1 is treated as 49 and then stepped up or down by one per pass.
                    if (slab.Version == -1)
                        slab.Version = 49;

                    // The second argument is true when downgrading.
                    var conversion = conversions.FindAll(converter => converter.CanConvert(slab.Version, !upgrading)).FirstOrDefault();

                    if (conversion == null)
                        hitDeadlock = true;
                    else if (upgrading)
                        hitDeadlock = !UpgradeSlab(conversion, slab);
                    else
                        hitDeadlock = !DowngradeSlab(conversion, slab);
                }

                if (!hitDeadlock)
                    valid.Add(slab);
                else
                    invalid.Add(slab);
            }
        }

        /// <summary>
        /// The version is raised only after Apply succeeds, so a failed step leaves the slab's
        /// version unchanged.
        /// </summary>
        private static bool UpgradeSlab(SlabConversion conversion, Slab slab)
        {
            if (!conversion.Apply(slab))
                return false;

            slab.Version += 1;
            return true;
        }
        /// <summary>
        /// Mirrors UpgradeSlab: the version is lowered only after Unapply succeeds.
        /// </summary>
        private static bool DowngradeSlab(SlabConversion conversion, Slab slab)
        {
            if (!conversion.Unapply(slab))
                return false;

            slab.Version -= 1;
            return true;
        }

        public static void ApplyCustomConversions(string connectionString, List<Slab> slabs, List<Company> companies, out List<Slab> valid, out List<Slab> invalid)
        {
            valid = new List<Slab>();
            invalid = new List<Slab>();

            foreach (var slab in slabs)
            {
                string brand = slab.GetSlabtributeAsText("Brand");
                if (String.IsNullOrEmpty(brand))
                    valid.Add(slab);
                else
                {
                    // The first company whose BrandIDS contains the brand is used.
                    var matchingCompany = companies.FirstOrDefault(company => company.BrandIDS.Contains(brand));

                    if (matchingCompany == null)
                    {
                        UpdateSlabInventoryID(connectionString, slab);
                        valid.Add(slab);
                    }
                    else
                    {
                        var conversions = matchingCompany.CustomConversions;

                        if (ApplyPropertyConversions(connectionString, slab, conversions))
                            valid.Add(slab);
                        else
                            invalid.Add(slab);
                    }
                }
            }
        }

        private static void UpdateSlabInventoryID(string connectionString, Slab slab)
        {
            // A new Database is created for each call. When IncrementInventoryIDDisabled is set,
            // the slab keeps its existing InventoryID.
            var db = new Database(connectionString);

            if (!db.IncrementInventoryIDDisabled)
                slab.InventoryID = db.GetAndAdvanceInventoryID().ToString();
        }

        private static bool ApplyPropertyConversions(string connectionString, Slab slab, List<PropertyConversion> conversions)
        {
            // This list of slabtribute values is what each conversion script receives.
            var slabtributes = slab.Slabtributes.Select(x => x.Value).ToList();
            foreach (var conversion in conversions)
            {
                //Get original value
                var localSlabtribute = slabtributes.FirstOrDefault(slabtribute => slabtribute.Definition.Name == conversion.LocalDefinition.Name);
                
                // If neither a local nor a remote slabtribute is found, the script still runs with
                // a null input.
                object value = null;
                if (localSlabtribute != null)
                    value = localSlabtribute.InitialValue;

                // A slabtribute named like the remote definition overrides the local initial value
                // with its current Value.
                string remoteName = conversion.RemoteDefinition?.Name;
                //Get value by name this time
                if (!String.IsNullOrEmpty(remoteName))
                {
                    var remoteSlabtribute = slab.Slabtributes.Where(x => x.Value.Definition.Name == remoteName).Select(x => x.Value).FirstOrDefault();
                    if (remoteSlabtribute != null)
                        value = remoteSlabtribute.Value;
                }

                //Run script that modifies value and output; a slab lacking the local slabtribute stays without it
                if (!conversion.RunScript(value, slabtributes, out object output))
                    return false;
                if (localSlabtribute != null)
                    localSlabtribute.Value = output;
            }

            // A non-Default InventoryID conversion keeps the script's output as the ID. With no
            // such conversion, or a Default one, a new ID is drawn. A failed script returns false
            // before this point, so no ID is drawn.
            var inventoryConversion = conversions.FirstOrDefault(conversion => conversion.LocalDefinition.Name == "InventoryID");

            if (inventoryConversion == null || inventoryConversion.ConversionType == ConversionType.Default)
                UpdateSlabInventoryID(connectionString, slab);

            return true;
        }
    }
}
