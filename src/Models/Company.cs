/*
 * Holds a company's brand IDs and its property conversions, and moves them to and from the data
 * context. Load reads every conversion row once, then builds each company from its row by
 * splitting the tab-joined brand string and keeping only conversions whose CompanyUID matches.
 * GetPropertyConversion returns the conversion for a definition, creating and adding one when none
 * exists. Save writes the brand list back as tab-joined text and passes every conversion, newly
 * created ones included, to its own Save.
 */
using System.Collections.ObjectModel;
using SlabImporter.DAL;

namespace SlabImporter.Models;

public class Company
{
    /// <summary>
    /// Callers get a read-only wrapper over the live list, so brand changes must go through
    /// AddBrandID and RemoveBrandID.
    /// </summary>
    public ReadOnlyCollection<string> BrandIDS => brandIDS.AsReadOnly();

    public Guid UniqueID { get; private set; }

    public string Name { get; private set; }

    public List<PropertyConversion> CustomConversions { get; private set; }

    #region Constructors

    public Company()
    {
    }

    public Company(Guid uniqueID, string name, List<string> brandIDs, List<PropertyConversion> conversions)
    {
        UniqueID = uniqueID;
        Name = name;
        // The caller's list is kept by reference rather than copied, so later adds and removes
        // show up in that list too.
        brandIDS = brandIDs;
        CustomConversions = conversions;
    }

    #endregion

    #region Brand import

    private readonly List<string> brandIDS = new();

    public void AddBrandID(string brandID)
    {
        // Duplicates are skipped, so adding "A" twice leaves one entry; RemoveBrandID on an absent
        // ID leaves the list unchanged.
        if (!brandIDS.Contains(brandID))
        {
            brandIDS.Add(brandID);
        }
    }

    public void RemoveBrandID(string brandID)
    {
        brandIDS.Remove(brandID);
    }

    #endregion

    #region Data storage

    public void Save(SlabImporterDataContext database)
    {
        // Brands are joined with tabs, so ["A","B"] is stored as "A\tB"; Load splits on tabs and
        // drops empty entries, so an empty list round-trips as an empty string.
        database.Companies.FirstOrDefault(company => company.CompanyID == UniqueID).BrandIDs =
            string.Join("\t", BrandIDS);
        CustomConversions.ForEach(conversion => conversion.Save(database));
    }

    #endregion

    #region Property Mapping

    public PropertyConversion GetPropertyConversion(SlabtributeDefinition definition)
    {
        // Matching is by the local definition's name, and the first match wins.
        var conversion = CustomConversions.FirstOrDefault(conversion => conversion.LocalDefinition.Name == definition.Name);
        if (conversion == null)
        {
            conversion = new PropertyConversion(Guid.NewGuid(), UniqueID, definition);
            CustomConversions.Add(conversion);
        }

        return conversion;
    }

    #endregion

    #region Data retrieval

    /// <summary>
    /// Reads every company with its brand IDs (stored tab-joined) and its conversions.
    /// </summary>
    public static List<Company> Load(SlabImporterDataContext database)
    {
        // Conversion rows are read into memory once and then filtered per company, instead of
        // querying the table again for each company.
        var conversions = database.PropertyConversions.ToList();
        return database.Companies.ToList().Select(company => new Company(company.CompanyID, company.CompanyName,
            company.BrandIDs.Split('\t', StringSplitOptions.RemoveEmptyEntries).ToList(),
            conversions.Where(conversion => conversion.CompanyUID == company.CompanyID).Select(PropertyConversion.FromRow).ToList())).ToList();
    }

    #endregion
}
