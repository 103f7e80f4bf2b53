using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SlabImporter.DAL;

namespace SlabImporter.Models
{
    public class Company
    {
        private readonly List<string>   brandIDS = new List<string>();

        public ReadOnlyCollection<string>   BrandIDS { get { return brandIDS.AsReadOnly(); } }
        public Guid                         UniqueID { get; private set; }
        public string                       Name     { get; private set; }
        public List<PropertyConversion>     CustomConversions { get; private set; }

        public Company()
        {
        }

        /// <summary>
        /// The given lists are stored as they are, so later edits through this company also change
        /// the caller's lists.
        /// </summary>
        public Company(Guid uniqueID, string name, List<string> brandIDs, List<PropertyConversion> conversionss)
        {
            UniqueID    = uniqueID;
            Name        = name;
            brandIDS    = brandIDs;
            CustomConversions = conversionss;
        }

        /// <summary>
        /// Duplicates are ignored so each brand ID appears once in the tab-joined string that Save
        /// writes.
        /// </summary>
        public void AddBrandID(string brandID)
        {
            if (!brandIDS.Contains(brandID))
                brandIDS.Add(brandID);
        }

        public void RemoveBrandID(string brandID)
        {
            brandIDS.Remove(brandID);
        }

        public void Save(SlabImporterDataContext database)
        {
            var companyModel = database.Companies.FirstOrDefault(company => company.CompanyID == UniqueID);
            // Brand IDs are stored as one tab-separated string; for example, IDs A and B become
            // "A\tB".
            companyModel.BrandIDs = string.Join("\t", BrandIDS);

            // Each conversion saves itself through the same data context as the company row.
            CustomConversions.ForEach(conversion => conversion.Save(database));
        }

        /// <summary>
        /// Conversions are matched by definition name. A missing one is created with a new ID and
        /// kept in the list, so a second call for the same name returns the same object.
        /// </summary>
        public PropertyConversion GetPropertyConversion(SlabtributeDefinition definition)
        {
            var existing = CustomConversions.FirstOrDefault(conversion => conversion.LocalDefinition.Name == definition.Name);

            if (existing == null)
            {
                existing = new PropertyConversion(Guid.NewGuid(), UniqueID, definition);
                CustomConversions.Add(existing);
            }
                       
            return existing;
        }
    }
}
