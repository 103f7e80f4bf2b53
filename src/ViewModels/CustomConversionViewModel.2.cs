namespace SlabImporter.ViewModels
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Linq.SqlClient;
    using System.Linq;
    using System.Windows.Input;

    using SlabImporter.DAL;
    using SlabImporter.Models;

    using Company = SlabImporter.Models.Company;

    #endregion

    public class CustomConversionViewModel : BindableBase
    {
        private readonly SlabImporterDataContext database;
        private readonly Slab slab;
        private readonly string connectionString;
        private Company brandCompany;
        private PropertyConversionViewModel selectedConversion;
        private List<PropertyConversionViewModel> conversions;

        public CustomConversionViewModel(Slab slab, List<Company> existingCompanies, string connectionString)
        {
            this.slab = slab;
            this.BrandID = slab.GetSlabtributeAsText("Brand");

            this.Companies = new ObservableCollection<Company>();
            existingCompanies.ForEach(this.Companies.Add);
            // Slot 0 holds a placeholder company with an empty GUID that stands for "no company";
            // it is never saved, never gets the brand ID and yields no conversions.
            this.Companies.Insert(0, new Company(Guid.Empty, string.Empty, new List<string>(), new List<PropertyConversion>()));
            this.connectionString = connectionString;
            this.LocalDefinitions = new Database(connectionString).Definitions;
            this.SlabSlabtributes = slab.Slabtributes.Select(kvPair => kvPair.Value).ToList();

            // A brand already listed on an existing company selects that company at start-up, so
            // its conversions appear without user action.
            this.BrandCompany = existingCompanies.FirstOrDefault(c => c != null && c.BrandIDS.Contains(this.BrandID));

            this.database = new SlabImporterDataContext(connectionString);
        }

        public string BrandID { get; private set; }

        public ICommand RemoveCompanyCommand { get; private set; }

        public ObservableCollection<Company> Companies { get; private set; }

        public Company BrandCompany
        {
            get
            {
                return this.brandCompany;
            }
            set
            {
                if (this.brandCompany == value)
                {
                    return;
                }

                // The brand ID is detached from the previously selected company before the new one
                // is assigned, so a brand belongs to at most one company in this list.
                if (this.brandCompany != null)
                {
                    this.brandCompany.RemoveBrandID(this.BrandID);
                }

                this.brandCompany = value;
                // The empty-GUID placeholder is skipped so that choosing "no company" only
                // detaches the brand.
                if (this.brandCompany != null && this.brandCompany.UniqueID != Guid.Empty)
                {
                    this.brandCompany.AddBrandID(this.BrandID);
                }

                // Clearing the cache makes the next read of Conversions rebuild the list for the
                // newly selected company.
                this.conversions = null;
                if (this.BrandCompany != null)
                {
                    this.CorrectPropertyConversions();
                    foreach (var customConversion in this.BrandCompany.CustomConversions)
                    {
                        if (customConversion.RemoteDefinition != null)
                        {
                            var conversionName = customConversion.RemoteDefinition.Name;
                            // The lookup is by definition name; when the slab has no attribute of
                            // that name, the pair is default and its Value is null, so the remote
                            // definition is cleared.
                            var kvp = this.slab.Slabtributes.FirstOrDefault(x => x.Value.Definition.Name == conversionName);
                            customConversion.RemoteDefinition = kvp.Value != null ? kvp.Value.Definition : null;
                        }
                    }
                }

                this.OnPropertyChanged("BrandCompany");
                this.OnPropertyChanged("CompanySelected");
                this.OnPropertyChanged("Conversions");
            }
        }

        public void Save()
        {
            var context = new SlabImporterDataContext(this.connectionString);
            // Only real companies are written; every one is saved, not only the selected one,
            // because changing the selection edits brand IDs on both the old and the new company.
            foreach (var company in this.Companies.Where(company => company.UniqueID != Guid.Empty))
            {
                if (company.UniqueID != Guid.Empty)
                {
                    company.Save(context);
                }
            }

            context.SubmitChanges();
        }

        /// <summary>
        /// Swaps each conversion's remote definition for the matching instance from this slab, so
        /// conversions refer to the slab's own definition objects.
        /// </summary>
        private void CorrectPropertyConversions()
        {
            foreach (var slabtribute in this.SlabSlabtributes)
            {
                var customconversion = this.brandCompany.CustomConversions.FirstOrDefault(conversion => conversion.RemoteDefinition != null && conversion.RemoteDefinition.Name == slabtribute.Definition.Name);
                if (customconversion != null)
                {
                    customconversion.RemoteDefinition = slabtribute.Definition;
                }
            }
        }

        public bool CompanySelected
        {
            get
            {
                return this.brandCompany != null && this.brandCompany.UniqueID != Guid.Empty;
            }
        }

        public bool AddCompany(string companyName)
        {
            // Company names must be unique in the list; a duplicate name adds nothing and returns
            // false.
            if (this.Companies.Count(company => company != null && company.Name == companyName) > 0)
            {
                return false;
            }

            var newGuid = Guid.NewGuid();
            var brandIDS = new List<string> { this.BrandID };
            // Brand IDs are stored as one tab-separated string, so a single new brand gives no
            // separator.
            DAL.Company newCompany = new DAL.Company { CompanyID = newGuid, CompanyName = companyName, BrandIDs = string.Join("\t", brandIDS) };
            this.database.Companies.InsertOnSubmit(newCompany);
            this.database.SubmitChanges();
            this.Companies.Add(new Models.Company(newGuid, newCompany.CompanyName, brandIDS, new List<PropertyConversion>()));
            return true;
        }

        public bool RemoveSelectedCompany()
        {
            // With nothing selected there is nothing to delete, and the call still reports
            // success.
            if (this.BrandCompany == null)
            {
                return true;
            }

            var oldCompany = this.database.Companies.FirstOrDefault(company => company.CompanyID == this.BrandCompany.UniqueID);
            if (oldCompany != null)
            {
                this.database.Companies.DeleteOnSubmit(oldCompany);
                this.database.SubmitChanges();
                var currentCompany = this.Companies.FirstOrDefault(company => company != null && company.UniqueID == this.BrandCompany.UniqueID);
                this.Companies.Remove(currentCompany);
                // Setting the selection to null through the property also removes the brand ID
                // from the deleted company and raises the change notifications.
                this.BrandCompany = null;
            }

            return true;
        }

        public List<Slabtribute> SlabSlabtributes { get; private set; }

        public List<SlabtributeDefinition> LocalDefinitions { get; private set; }

        public PropertyConversionViewModel SelectedConversion
        {
            get
            {
                return this.selectedConversion;
            }
            set
            {
                if (this.SetProperty(ref this.selectedConversion, value, "SelectedConversion"))
                {
                    if (this.selectedConversion != null)
                    {
                        // Running the script at selection time fills in the preview value for the
                        // rule just chosen.
                        this.selectedConversion.RunScript(null);
                    }

                    this.OnPropertyChanged("ConversionSelected");
                }
            }
        }

        public bool ConversionSelected
        {
            get
            {
                return this.selectedConversion != null;
            }
        }

        public List<PropertyConversionViewModel> Conversions
        {
            get
            {
                // With no company or with the placeholder, a new empty list is returned each time
                // and nothing is cached.
                if (this.BrandCompany == null || this.BrandCompany.UniqueID == Guid.Empty)
                {
                    return new List<PropertyConversionViewModel>();
                }

                if (this.conversions == null)
                {
                    this.BuildCurrentConversionList();
                }

                return this.conversions;
            }
        }

        private void BuildCurrentConversionList()
        {
            this.conversions = new List<PropertyConversionViewModel>();
            var properties = this.LocalDefinitions.Where(def => !def.ReadOnly && !def.Internal);
            List<Slabtribute> otherSlabtributes = this.SlabSlabtributes;

            foreach (SlabtributeDefinition definition in properties)
            {
                var slabtribute = this.slab.Slabtributes.Where(x => x.Value.Definition.Name == definition.Name).Select(x => x.Value).FirstOrDefault();
                // Every editable local definition gets a row; when the slab lacks that attribute,
                // an empty one is added to the slab itself, so building the list changes the slab.
                if (slabtribute == null)
                {
                    slabtribute = new Slabtribute(definition, null);
                    this.slab.Slabtributes.Add(definition.Name, slabtribute);
                }

                List<Slabtribute> validConversions = this.GetValidConversions(slabtribute, otherSlabtributes);

                var propertyconversion = this.BrandCompany.GetPropertyConversion(definition);
                this.conversions.Add(new PropertyConversionViewModel(propertyconversion, validConversions));
            }
        }

        /// <summary>
        /// Source attributes qualify when their type matches the target; Choice targets also accept
        /// Text32 sources, so a text value can feed a choice.
        /// </summary>
        private List<Slabtribute> GetValidConversions(Slabtribute slabtribute, List<Slabtribute> possibleSlabtributes)
        {
            var validConversions = possibleSlabtributes.Where(possibleSlabtribute => possibleSlabtribute.Definition.Type == slabtribute.Definition.Type).ToList();
            if (slabtribute.Definition.Type == SlabtributeDefinition.SlabtributeType.Choice)
            {
                validConversions.AddRange(possibleSlabtributes.Where(possibleSlabtribute => possibleSlabtribute.Definition.Type == SlabtributeDefinition.SlabtributeType.Text32));
            }

            return validConversions;
        }

        public void RemoveCompany(Company company)
        {
            // The company leaves the list even when no database row matches its GUID, as with the
            // placeholder.
            this.Companies.Remove(company);
            var deletecompany = this.database.Companies.FirstOrDefault(c => c.CompanyID == company.UniqueID);
            if (deletecompany != null)
            {
                this.database.Companies.DeleteOnSubmit(deletecompany);
                this.database.SubmitChanges();
            }
        }
    }
}
