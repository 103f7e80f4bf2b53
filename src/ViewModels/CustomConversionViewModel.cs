/*
 * Lets the user link a slab's Brand value to a company and edit that company's property
 * conversions. The constructor builds Companies from the given list plus a placeholder with an
 * empty Guid meaning no company, and selects the company that already lists this BrandID. It also
 * opens a data context for AddCompany and both remove methods, while Save opens its own. Choosing
 * BrandCompany moves the BrandID from the old company to the new one, relinks conversions to this
 * slab's definitions and clears the cached Conversions list. That list is rebuilt on the next read
 * from the local writable, non-internal definitions.
 */
using SlabImporter.DAL;
using SlabImporter.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Company = SlabImporter.Models.Company;
using PropertyConversion = SlabImporter.Models.PropertyConversion;

namespace SlabImporter.ViewModels
{
    public class CustomConversionViewModel : BindableBase
    {
        /// <summary>
        /// Long-lived context shared by AddCompany, RemoveSelectedCompany and RemoveCompany; Save
        /// does not use it.
        /// </summary>
        SlabImporterDataContext database;

        public string BrandID { get; private set; }

        public ICommand RemoveCompanyCommand { get; private set; }

        public ObservableCollection<Company> Companies { get; private set; }

        private readonly Slab slab;
        private readonly string connectionString;
        Company brandCompany;
        public List<SlabtributeDefinition> LocalDefinitions { get; private set; }

        public bool CompanySelected
        {
            // False both for no selection and for the placeholder company whose UniqueID is
            // Guid.Empty.
            get { return brandCompany != null && brandCompany.UniqueID != Guid.Empty; }
        }

        public CustomConversionViewModel(Slab slab, List<Company> existingCompanies, string connectionString)
        {
            this.slab = slab;
            // The slab's Brand text is the key matched against a company's BrandIDS.
            BrandID = slab.GetSlabtributeAsText("Brand");

            Companies = new ObservableCollection<Company>();
            existingCompanies.ForEach(Companies.Add);
            // Placeholder at index 0 with an empty Guid stands for no company; Save,
            // CompanySelected and Conversions skip it.
            Companies.Insert(0, new Company(Guid.Empty, String.Empty, new List<string>(), new List<PropertyConversion>()));

            this.connectionString = connectionString;
            LocalDefinitions = new Database(connectionString).Definitions;
            // Snapshot taken now; attributes that BuildCurrentConversionList later adds to
            // slab.Slabtributes are not in this list.
            SlabSlabtributes = slab.Slabtributes.Select(kvPair => kvPair.Value).ToList();

            // Goes through the setter, so the matched company's conversions are relinked and
            // notifications raised; brandCompany is still null here, so no RemoveBrandID call
            // happens, and with no match nothing changes.
            BrandCompany = existingCompanies.FirstOrDefault(c => c != null && c.BrandIDS.Contains(BrandID));
            database = new SlabImporterDataContext(connectionString);
            RemoveCompanyCommand = new DelegateCommand(() => RemoveSelectedCompany());
        }

        public Company BrandCompany
        {
            get
            {
                return brandCompany;
            }
            set
            {
                // Reference comparison; assigning the current company again skips relinking and
                // notifications.
                if (brandCompany != value)
                {
                    // The previous company loses this BrandID even when the new value is null, so
                    // clearing the selection detaches the brand.
                    if (brandCompany != null)
                    {
                        brandCompany.RemoveBrandID(BrandID);
                    }
                    brandCompany = value;
                    if (brandCompany != null && brandCompany.UniqueID != Guid.Empty) //Empty is the value for no selected company
                    {
                        brandCompany.AddBrandID(BrandID);
                    }
                    // Dropping the cache makes the Conversions getter rebuild the list for the new
                    // company on its next read.
                    conversions = null;
                    if (BrandCompany != null)
                    {
                        CorrectPropertyConversions();

                        //Hack to get slabs suite like Displays
                        foreach (PropertyConversion conversion in BrandCompany.CustomConversions)
                        {
                            if (conversion.RemoteDefinition != null)
                            {
                                string conversionName = conversion.RemoteDefinition.Name;
                                // FirstOrDefault over key-value pairs yields a default pair whose
                                // Value is null when nothing matches, which the next line tests.
                                var pair = slab.Slabtributes.FirstOrDefault(x => x.Value.Definition.Name == conversionName);
                                // A conversion whose remote name is not among this slab's
                                // attributes ends up with a null RemoteDefinition.
                                conversion.RemoteDefinition = pair.Value != null ? pair.Value.Definition : null;
                            }
                        }
                    }
                    OnPropertyChanged("BrandCompany");
                    OnPropertyChanged("CompanySelected");
                    OnPropertyChanged("Conversions");
                }
            }
        }

        /// <summary>
        /// Saves every real company through one fresh context and commits them all with a single
        /// SaveChanges call.
        /// </summary>
        public void Save()
        {
            using SlabImporterDataContext context = new SlabImporterDataContext(connectionString);
            foreach (Company company in Companies.Where(company => company.UniqueID != Guid.Empty))
            {
                if (company.UniqueID != Guid.Empty)
                {
                    company.Save(context);
                }
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Replaces each matching conversion's RemoteDefinition with this slab's definition object
        /// of the same name, matching by name only; for each attribute only the first matching
        /// conversion is updated.
        /// </summary>
        private void CorrectPropertyConversions()
        {
            foreach (Slabtribute slabtribute in SlabSlabtributes)
            {
                PropertyConversion conversion = brandCompany.CustomConversions.FirstOrDefault(conversion => conversion.RemoteDefinition != null && conversion.RemoteDefinition.Name == slabtribute.Definition.Name);
                if (conversion != null)
                {
                    conversion.RemoteDefinition = slabtribute.Definition;
                }
            }
        }

        /// <summary>
        /// Returns false if any company already has exactly this name, compared case-sensitively.
        /// Otherwise the company is stored at once through the shared context with this BrandID as
        /// its only brand, so the tab-joined column holds just that ID. It is then appended to
        /// Companies without being selected.
        /// </summary>
        public bool AddCompany(string companyName)
        {
            if (Companies.Count(company => company != null && company.Name == companyName) > 0)
                return false; //already contains company
            else
            {
                Guid uniqueID = Guid.NewGuid();
                List<string> brandIDs = new List<string>() { BrandID };

                //Add to database
                SlabImporter.DAL.Company databaseCompany = new SlabImporter.DAL.Company();
                databaseCompany.CompanyID = uniqueID;
                databaseCompany.CompanyName = companyName;
                databaseCompany.BrandIDs = String.Join("\t", brandIDs);
                database.Companies.Add(databaseCompany);
                database.SaveChanges();

                //Add to view
                Company newCompany = new Company(uniqueID, databaseCompany.CompanyName, brandIDs, new List<PropertyConversion>());
                Companies.Add(newCompany);

                return true;
            }
        }

        /// <summary>
        /// Returns true on every path. With no selection nothing happens; if no stored row has the
        /// selected UniqueID, the view and selection are left unchanged too.
        /// </summary>
        public bool RemoveSelectedCompany()
        {
            if (BrandCompany == null)
            {
                //Update nothing
                return true;
            }
            else
            {
                //Remove from database
                SlabImporter.DAL.Company databaseCompany = database.Companies.FirstOrDefault(company => company.CompanyID == BrandCompany.UniqueID);
                if (databaseCompany != null)
                {
                    database.Companies.Remove(databaseCompany);
                    database.SaveChanges();

                    //Remove from view
                    Company company = Companies.FirstOrDefault(c => c != null && c.UniqueID == BrandCompany.UniqueID);
                    Companies.Remove(company);

                    //Select nothing
                    BrandCompany = null;
                }

                return true;
            }
        }

        public List<Slabtribute> SlabSlabtributes { get; private set; }
        PropertyConversionViewModel selectedConversion;
        public PropertyConversionViewModel SelectedConversion
        {
            get
            {
                return selectedConversion;
            }
            set
            {
                if (SetProperty(ref selectedConversion, value))
                {
                    // The newly selected conversion runs its script with a null argument at once;
                    // clearing the selection runs nothing.
                    if (selectedConversion != null)
                        selectedConversion.RunScript(null);

                    OnPropertyChanged("ConversionSelected");
                }
            }
        }

        public bool ConversionSelected
        {
            get { return selectedConversion != null; }
        }

        List<PropertyConversionViewModel> conversions;
        public List<PropertyConversionViewModel> Conversions
        {
            get
            {
                // Without a real company a new empty list is returned on each read and nothing is
                // cached.
                if (BrandCompany == null || BrandCompany.UniqueID == Guid.Empty)
                {
                    return new List<PropertyConversionViewModel>();
                }
                else
                {
                    if (conversions == null)
                        BuildCurrentConversionList();
                    return conversions;
                }
            }
        }

        /// <summary>
        /// For each local definition that is neither read-only nor internal, finds the slab
        /// attribute with that name, adding an empty one to the slab if none exists. It then pairs
        /// the company's conversion for that definition with source attributes of a compatible
        /// type. Reading Conversions can therefore add entries to slab.Slabtributes.
        /// </summary>
        private void BuildCurrentConversionList()
        {
            conversions = new List<PropertyConversionViewModel>();

            var definitions = LocalDefinitions.Where(def => def.ReadOnly == false && def.Internal == false);
            var slabtributes = this.SlabSlabtributes;
            foreach (SlabtributeDefinition definition in definitions)
            {
                Slabtribute slabtribute = slab.Slabtributes.Where(x => x.Value.Definition.Name == definition.Name).Select(x => x.Value).FirstOrDefault();
                if (slabtribute == null)
                {
                    slabtribute = new Slabtribute(definition, null);
                    slab.Slabtributes.Add(definition.Name, slabtribute);
                }

                // Candidates come from the constructor snapshot, so attributes just added above
                // are not offered as sources.
                var validConversions = GetValidConversions(slabtribute, slabtributes);
                var conversion = BrandCompany.GetPropertyConversion(definition);
                conversions.Add(new PropertyConversionViewModel(conversion, validConversions));
            }
        }

        /// <summary>
        /// Same-type attributes always qualify and a Choice target also accepts Text32 sources; for
        /// a Choice target with candidates of types Choice, Text32 and Number, the result lists
        /// Choice then Text32.
        /// </summary>
        private List<Slabtribute> GetValidConversions(Slabtribute slabtribute, List<Slabtribute> possibleSlabtributes)
        {
            var validConversions = possibleSlabtributes.Where(possibleSlabtribute => possibleSlabtribute.Definition.Type == slabtribute.Definition.Type).ToList();
            if (slabtribute.Definition.Type == SlabtributeDefinition.SlabtributeType.Choice)
                validConversions.AddRange(possibleSlabtributes.Where(possibleSlabtribute => possibleSlabtribute.Definition.Type == SlabtributeDefinition.SlabtributeType.Text32));
            return validConversions;
        }

        /// <summary>
        /// Removes from the view first, then deletes the stored row if one exists; unlike
        /// RemoveSelectedCompany it leaves BrandCompany unchanged.
        /// </summary>
        public void RemoveCompany(Company company)
        {
            Companies.Remove(company);
            SlabImporter.DAL.Company databaseCompany = database.Companies.FirstOrDefault(c => c.CompanyID == company.UniqueID);
            if (databaseCompany != null)
            {
                database.Companies.Remove(databaseCompany);
                database.SaveChanges();
            }
        }
    }
}
