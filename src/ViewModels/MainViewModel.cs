/*
 * Keeps the opened slabs and the chosen connection, and rebuilds the grouped slab lists whenever
 * either changes. Every connection change saves the settings and then calls OpenConnection, which
 * resets the database and companies, validates the schema and ends in ConvertSlabs. AddFiles and
 * Import also end in ConvertSlabs. Failures from the last Import stay in failures, keyed by slab,
 * so they form their own group until the next Import clears them. Dispose releases the slabs and
 * deletes the temporary folders that .slabpack archives were unpacked into.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;
using SlabImporter.Commands;
using SlabImporter.DAL;
using SlabImporter.Models;
using Company = SlabImporter.Models.Company;

namespace SlabImporter.ViewModels
{
    /// <summary>
    /// The main window's hub: the opened slabs, the connections, the companies and the import. It
    /// names no WPF type, so it runs without a window.
    /// </summary>
    public class MainViewModel : BindableBase, IDisposable
    {
        readonly List<Slab> slabs = new List<Slab>();
        /// <summary>
        /// Temporary folders that .slabpack archives were extracted into, deleted in Dispose.
        /// </summary>
        readonly List<string> extractedFolders = new List<string>();
        readonly LocalUserSettings settings = new LocalUserSettings();
        /// <summary>
        /// Cleared only at the start of Import. A slab found here is shown under Failed to import
        /// rather than Ready to import.
        /// </summary>
        readonly Dictionary<Slab, string> failures = new Dictionary<Slab, string>();
        Database database;
        List<Company> companies = new List<Company>();
        /// <summary>
        /// The convertible slabs from the last ConvertSlabs. Import works from this list, not from
        /// slabs.
        /// </summary>
        List<Slab> importable = new List<Slab>();
        List<SlabGroupViewModel> slabGroups = new List<SlabGroupViewModel>();
        int progress;
        int progressTotal;

        /// <summary>
        /// OpenConnection runs while slabs is still empty, so its groups are empty. AddFiles then
        /// converts again with the files.
        /// </summary>
        public MainViewModel(List<string> files)
        {
            OpenConnection();
            AddFiles(files);
        }

        public IReadOnlyList<Slab> Slabs => slabs;

        public List<Company> Companies => companies;

        public List<SlabGroupViewModel> SlabGroups
        {
            get => slabGroups;
            private set => SetProperty(ref slabGroups, value);
        }

        /// <summary>
        /// Raises no change notification. MainWindow sets it from the list's selection.
        /// </summary>
        public SlabViewModel SelectedSlab { get; set; }

        public int Progress
        {
            get => progress;
            private set => SetProperty(ref progress, value);
        }

        public int ProgressTotal
        {
            get => progressTotal;
            private set => SetProperty(ref progressTotal, value);
        }

        #region Connections

        public ReadOnlyCollection<ConnectionString> Connections => settings.LocalConnections;

        public ConnectionString SelectedConnection
        {
            get => settings.LocalConnection;
            set
            {
                // Null or the connection already chosen changes nothing, so the settings are
                // neither saved nor reopened.
                if (value == null || value == settings.LocalConnection)
                    return;
                settings.LocalConnection = value;
                settings.Save();
                OnPropertyChanged();
                // The choice is saved before the database is opened, so it is kept even if opening
                // throws.
                OpenConnection();
            }
        }

        public void AddConnection(ConnectionString connection)
        {
            settings.AddConnection(connection);
            settings.Save();
            // Both properties are raised so the window re-reads the list and the current selection
            // after the settings change.
            OnPropertyChanged("Connections");
            OnPropertyChanged("SelectedConnection");
            OpenConnection();
        }

        public void RemoveSelectedConnection()
        {
            if (SelectedConnection == null)
                return;
            settings.RemoveConnection(SelectedConnection);
            settings.Save();
            OnPropertyChanged("Connections");
            OnPropertyChanged("SelectedConnection");
            OpenConnection();
        }

        /// <summary>
        /// Prepares the chosen database for the importer, reads its companies and converts the slabs.
        /// </summary>
        void OpenConnection()
        {
            // Cleared first so that without a connection the slabs are grouped under Choose a
            // connection.
            database = null;
            companies = new List<Company>();
            if (SelectedConnection != null)
            {
                // Validation runs before the Database object is built, so the DBVersion read later
                // comes from the validated database.
                DBCheck.Validate(SelectedConnection.SQLConnectionString);
                database = new Database(SelectedConnection.SQLConnectionString);
                LoadCompanies();
            }
            ConvertSlabs();
        }

        public void LoadCompanies()
        {
            // Any failure, including a null SelectedConnection, is traced and leaves an empty
            // company list instead of throwing. No change notification is raised for Companies.
            try
            {
                using (var context = new SlabImporterDataContext(SelectedConnection.SQLConnectionString))
                    companies = Company.Load(context);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                companies = new List<Company>();
            }
        }

        #endregion

        #region Slabs

        /// <summary>
        /// Opens .slab files and the .slab files inside .slabpack archives; other names are dropped.
        /// </summary>
        public void AddFiles(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);
                // The comparison ignores case, so a file named A.SLAB is opened too.
                if (string.Compare(ext, ".slab", true) == 0)
                {
                    // Relative paths are resolved against the current directory at the time of the
                    // call.
                    slabs.Add(new DiskSlab(Path.GetFullPath(file)));
                }
                else if (string.Compare(ext, ".slabpack", true) == 0)
                {
                    // Each archive gets its own new folder, so two archives holding slabs with the
                    // same names do not overwrite each other. The folder is recorded before
                    // extraction so Dispose also removes a partly extracted one.
                    var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    extractedFolders.Add(folder);
                    ZipFile.ExtractToDirectory(file, folder);
                    // Slabs in subfolders of the archive are found too.
                    slabs.AddRange(Directory.GetFiles(folder, "*.slab", SearchOption.AllDirectories).Select(slab => new DiskSlab(slab)));
                }
            }
            ConvertSlabs();
        }

        /// <summary>
        /// Picks up the names a second start wrote into App's memory-mapped file.
        /// </summary>
        public void ReadForwardedFiles()
        {
            // The mutex is named and shared with the process that writes the names, so reading and
            // clearing cannot interleave with a write.
            using (var mutex = new Mutex(false, App.MemoryMappedMutexName))
            {
                string names = null;
                try
                {
                    mutex.WaitOne();
                    using (var mmf = MemoryMappedFile.OpenExisting(App.MemoryMappedName))
                    using (var accessor = mmf.CreateViewAccessor())
                    {
                        // The first Int32 is the text length in bytes, and the text starts at
                        // offset 8 as UTF-16. For example, "a.slab|b.slab" is 13 characters, which
                        // gives a length of 26.
                        var data = new byte[accessor.ReadInt32(0)];
                        accessor.ReadArray(8, data, 0, data.Length);
                        // Setting the length to zero marks the names as consumed, so the next tick
                        // reads an empty string and adds nothing.
                        accessor.Write(0, 0);
                        names = Encoding.Unicode.GetString(data);
                    }
                }
                catch (Exception ex)
                {
                    // A missing map or a failed read is only traced, and names stays null.
                    Trace.WriteLine(ex);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }

                // Files are added after the mutex has been released, so the writer does not wait
                // while archives are extracted.
                if (!string.IsNullOrEmpty(names))
                    AddFiles(names.Split('|'));
            }
        }

        /// <summary>
        /// Brings the slabs to the database's version and groups them by what can be imported.
        /// </summary>
        void ConvertSlabs()
        {
            var groups = new List<SlabGroupViewModel>();
            // A DBVersion of -1 is handled like having no database: nothing is importable and
            // every slab is marked No database.
            if (database == null || database.DBVersion == -1)
            {
                importable = new List<Slab>();
                groups.Add(new SlabGroupViewModel(slabs.Select(slab => new SlabViewModel(slab, "No database")).ToList()) { Title = "Choose a connection" });
            }
            else
            {
                // Splits the slabs into those convertible to the database's version and those that
                // are not.
                SlabConverter.Convert(slabs, database.DBVersion, out var valid, out var invalid);
                importable = valid;
                // Slabs that failed last time stay in importable but are shown only under Failed
                // to import, so the next Import tries them again.
                groups.Add(new SlabGroupViewModel(valid.Where(slab => !failures.ContainsKey(slab)).Select(slab => new SlabViewModel(slab)).ToList()) { Title = "Ready to import" });
                groups.Add(new SlabGroupViewModel(failures.Select(failure => new SlabViewModel(failure.Key, failure.Value)).ToList()) { Title = "Failed to import" });
                groups.Add(new SlabGroupViewModel(invalid.Select(slab => new SlabViewModel(slab, "Can't be converted to version " + database.DBVersion)).ToList()) { Title = "Can't be converted" });
            }
            SlabGroups = groups;
        }

        public CustomConversionViewModel CreateCustomConversionViewModel()
        {
            // Returns null when no slab is selected or no database is open. MainWindow reports
            // that to the user.
            if (SelectedSlab == null || database == null)
                return null;
            return new CustomConversionViewModel(SelectedSlab.Slab, companies, SelectedConnection.SQLConnectionString);
        }

        #endregion

        #region Import

        /// <summary>
        /// Applies the companies' conversions and imports the slabs; returns the ones that failed.
        /// Imported slabs leave the list.
        /// </summary>
        public List<Slab> Import()
        {
            if (database == null)
                return new List<Slab>();

            // Cleared so the result and the Failed group describe only this run.
            failures.Clear();
            // Slabs whose company conversion fails are marked and never reach SlabImport.
            SlabConverter.ApplyCustomConversions(SelectedConnection.SQLConnectionString, importable, companies, out var valid, out var invalid);
            invalid.ForEach(slab => failures[slab] = "Custom conversion failed");

            Progress = 0;
            ProgressTotal = valid.Count;
            // The callback runs on whatever thread runs Import, which MainWindow places on the
            // thread pool.
            var failed = SlabImport.Import(SelectedConnection, valid, (done, total) => Progress = done);
            failed.ForEach(slab => failures[slab] = "Import failed");

            // Only successes leave the list and are disposed. For example, with 5 valid slabs and
            // 1 failure, 4 are removed and the failed one stays for a retry.
            foreach (var slab in valid.Except(failed))
            {
                slabs.Remove(slab);
                slab.Dispose();
            }
            ConvertSlabs();
            // The returned list holds both the conversion failures and the import failures, and
            // each slab appears once.
            return failures.Keys.ToList();
        }

        #endregion

        /// <summary>
        /// Slabs are disposed first. Then every extraction folder that still exists is deleted with
        /// its contents.
        /// </summary>
        public void Dispose()
        {
            slabs.ForEach(slab => slab.Dispose());
            foreach (var folder in extractedFolders.Where(Directory.Exists))
                Directory.Delete(folder, true);
        }
    }
}
