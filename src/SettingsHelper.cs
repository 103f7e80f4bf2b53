/*
 * Carries per-user application settings and their config files across version upgrades.
 * LoadSettings adds a ShouldUpdateSettings flag when it is missing. While that flag is true,
 * LoadSettings runs TransferOldConfigFilesAndUpgradeSettings once and then saves the flag as
 * false. That method calls Upgrade and copies files other than user.config from an earlier version
 * folder into the current one. ValidateConfigExists separately fills a missing config folder from
 * the newest matching folder found by GetLastWrittenConfigDirectory, which relies on the major
 * version read through GetAssemblyInfo.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace SlabImporter
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Shared by every LoadSettings call in the process. Once true it stays true, so later
        /// corrupt files are deleted without another message.
        /// </summary>
        static bool settingsErrorShown = false;

        /// <summary>
        /// Does nothing when the per-user config folder can't be resolved or already exists.
        /// Otherwise it creates the folder and copies in the files of the newest earlier folder,
        /// keeping any file already present.
        /// </summary>
        public static void ValidateConfigExists(string folderPrefix)
        {
            var baseDirectory = GetConfigDirectoryInfo();

            if (baseDirectory != null)
            {
                if (Directory.Exists(baseDirectory.ToString()) == false)
                {
                    // The search starts two levels above the config folder, so sibling application
                    // folders and their version subfolders are candidates. The current folder does
                    // not exist yet, so it can't be picked.
                    var mostRecent = GetLastWrittenConfigDirectory(baseDirectory.Parent.Parent, folderPrefix);

                    if (mostRecent != null)
                    {
                        try
                        {
                            // Any IO failure stops the copy silently, which can leave the new
                            // folder with only some of the files.
                            Directory.CreateDirectory(baseDirectory.ToString());

                            foreach (var item in Directory.GetFiles(mostRecent.FullName, "*.*"))
                            {
                                var itemName = Path.GetFileName(item);
                                var destFile = Path.Combine(baseDirectory.ToString(), itemName);

                                if (File.Exists(destFile) == false)
                                {
                                    File.Copy(item, destFile);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing when a property with that name already exists. The new
        /// property is user-scoped, stored as a string, and uses the provider registered as
        /// LocalFileSettingsProvider.
        /// </summary>
        public static bool AddSetting(ApplicationSettingsBase settings, string name, Type type, object defaultValue)
        {
            foreach (SettingsProperty item in settings.Properties)
            {
                if (item.Name == name)
                {
                    return false;
                }
            }

            var property = new SettingsProperty(name);
            property.DefaultValue = defaultValue;
            property.IsReadOnly = false;
            property.PropertyType = type;
            property.Provider = settings.Providers["LocalFileSettingsProvider"];
            property.Attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            property.SerializeAs = SettingsSerializeAs.String;

            // Reading settings[name] throws for a name that is not in Properties, so a setting
            // must be added here before it is read.
            settings.Properties.Add(property);

            return true;
        }

        /// <summary>
        /// Returns the first property whose name matches exactly (case-sensitive), or null when
        /// there is none.
        /// </summary>
        public static SettingsProperty GetSetting(ApplicationSettingsBase settings, string settingName) => (from item in settings.Properties.Cast<SettingsProperty>() where (item.Name == settingName) select item).FirstOrDefault();

        public static void LoadSettings(ApplicationSettingsBase settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                var settingUpdateName = "ShouldUpdateSettings";
                // If the settings class does not declare the flag, it is added before it is read,
                // so the value saved by an earlier start of this version is read back.
                var isNew = GetSetting(settings, settingUpdateName) == null;
                if (isNew)
                {
                    // The default of true means that a user.config without a saved flag triggers
                    // one upgrade.
                    AddSetting(settings, settingUpdateName, typeof(bool), true);
                }

                var setting = (from item in settings.Properties.Cast<SettingsProperty>() where (item.Name == settingUpdateName) select item).FirstOrDefault();

                if (setting != null && (bool)settings[settingUpdateName])
                {
                    TransferOldConfigFilesAndUpgradeSettings(settings);

                    // Clearing the flag and saving straight after the upgrade makes the upgrade
                    // run once: later starts read false from the saved file.
                    settings[settingUpdateName] = false;
                    settings.Save();
                }
            }
            catch (Exception ex)
            {
                // Only a ConfigurationErrorsException wrapped as the inner exception is handled,
                // by deleting the file it names; all other exceptions are dropped silently. An
                // exception from File.Delete is not caught here.
                if (ex.InnerException is ConfigurationErrorsException configEx)
                {
                    var filePath = configEx.Filename;

                    if (!settingsErrorShown)
                    {
                        MessageBox.Show("Your settings have become corrupt, and Slabsmith needed to delete them in order to run.  Restart Slabsmith and update your preferences.", "Warning");
                        settingsErrorShown = true;
                    }

                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Returns the folder of the per-user config file, or the application base folder when the
        /// configuration can't be opened.
        /// </summary>
        static string GetDataDirectory()
        {
            Configuration config = null;

            try
            {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.GetDirectoryName(config.FilePath);
        }

        public static void TransferOldConfigFilesAndUpgradeSettings(ApplicationSettingsBase settings, Action<ApplicationSettingsBase> action = null)
        {
            if (settings.Properties.Cast<SettingsProperty>().Where(item => item.Name == "ConfigPath").FirstOrDefault() != null)
            {
                //Get the previous config path
                var prevConfigPath = string.Empty;

                try
                {
                    // A failure leaves prevConfigPath empty, which sends the code into the folder
                    // search below.
                    prevConfigPath = (string)settings.GetPreviousVersion("ConfigPath");
                }
                catch
                {
                    //Do nothing if it throws
                }

                settings.Upgrade();

                //Set the new path, which is not based on versioning this allows us to upgrade settings without having to worry about leaving old files behind we don't need
                var configPath = GetDataDirectory();

                try
                {
                    // Writing ConfigPath after Upgrade replaces the old folder value that Upgrade
                    // carried over.
                    settings["ConfigPath"] = configPath;
                }
                catch
                {
                    //Throws exception if we are using the default dir
                }

                //If the old config path is blank then we are looking for it
                if (string.IsNullOrEmpty(prevConfigPath))
                {
                    var currentConfigDir = new FileInfo(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath).Directory;
                    var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    var mostRecentPreviousVersion = (from c in currentConfigDir.Parent.GetDirectories().Select(dir => new { dir, dirVer = new { Dir = dir, Ver = new Version(dir.Name) } })
                                                     where c.dirVer.Ver < currentVersion
                                                     orderby c.dirVer.Ver descending
                                                     select c.dirVer).FirstOrDefault();

                    if (mostRecentPreviousVersion == null)
                    {
                        // With no earlier folder there is nothing to copy; Upgrade and the new
                        // ConfigPath are already applied.
                        return;
                    }

                    prevConfigPath = mostRecentPreviousVersion.Dir.FullName;
                }

                //If old config and new config are set transfer the old config exluding user in the process
                if (!string.IsNullOrEmpty(prevConfigPath) && !string.IsNullOrEmpty(configPath))
                {
                    try
                    {
                        if (Directory.Exists(configPath) == false)
                        {
                            Directory.CreateDirectory(configPath);
                        }

                        foreach (var item in Directory.GetFiles(prevConfigPath, "*.*"))
                        {
                            var fileName = Path.GetFileName(item);

                            //Don't transfer user.config
                            if (string.Equals(fileName, "user.config", StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;
                            }

                            var destFile = Path.Combine(configPath, fileName);

                            // Files already in the current folder are kept, so the copy never
                            // overwrites and can safely run again.
                            if (File.Exists(destFile) == false)
                            {
                                File.Copy(item, destFile);
                            }
                        }
                    }
                    catch
                    {
                        //Do nothing, we are trying to transfer previous config settings, ignore it.
                    }
                }
            }
            else
            {
                // Without ConfigPath, only Upgrade of the setting values runs and no files are
                // copied.
                settings.Upgrade();
            }
        }

        static DirectoryInfo GetConfigDirectoryInfo()
        {
            try
            {
                return new FileInfo(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath).Directory;
            }
            catch
            {
                // Null here makes ValidateConfigExists skip all its work.
                return null;
            }
        }

        //Get assembly info
        public static bool GetAssemblyInfo(string productName, out string version, out string copyright, out string product, out string location)
        {
            // Walks the assemblies loaded in the current AppDomain and returns true on the first
            // match, with the outs taken from that assembly; with no match all four outs end null.
            // An assembly matches in three cases: it is an executable on disk and productName is
            // blank; productName is null and its company attribute holds the expected company
            // string; or its product equals a non-empty productName.
            product = null;
            copyright = null;
            version = null;
            location = null;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var name = assembly.GetName();
                var primaryAssembly = false;

                try
                {
                    location = assembly.Location;
                }
                catch
                {
                    //Catch dynamic memory error
                    location = string.Empty;
                }

                // An assembly with no file on disk, including one whose Location threw, gets
                // unknown and can't be the primary assembly.
                var lastModDate = File.Exists(location) ? File.GetLastWriteTime(location).ToLongDateString() : "unknown";

                // Paths containing vshost are excluded so that a host executable is not taken for
                // the application.
                if (lastModDate != "unknown" && string.IsNullOrWhiteSpace(productName) && location.Contains(".exe") && !location.Contains("vshost"))
                {
                    primaryAssembly = true;
                }

                var foundLormeniaDesign = false;
                // The outs are reset for each assembly so that values from a non-matching assembly
                // can't carry into a later match.
                product = null;
                version = null;
                copyright = null;

                foreach (var customAtt in assembly.GetCustomAttributes(false))
                {
                    if (customAtt is AssemblyProductAttribute ap)
                    {
                        product = ap.Product;
                        continue;
                    }

                    if (customAtt is AssemblyFileVersionAttribute afv)
                    {
                        version = afv.Version;
                        continue;
                    }

                    if (customAtt is AssemblyCopyrightAttribute ac)
                    {
                        copyright = ac.Copyright;
                        continue;
                    }

                    if (customAtt is AssemblyCompanyAttribute aco)
                    {
                        foundLormeniaDesign = aco.Company.Contains("Lormenia Designs");

                        if (foundLormeniaDesign == false)
                        {
                            break;
                        }
                    }
                }

                if (primaryAssembly || (productName == null && foundLormeniaDesign) || (product == productName && !string.IsNullOrEmpty(productName)))
                {
                    return true;
                }
            }

            product = null;
            copyright = null;
            version = null;
            location = null;

            return false;
        }

        static int GetMajorVersion()
        {
            //Set major Version
            // Without a matching assembly the version is null, and there is no major version.
            if (!SettingsHelper.GetAssemblyInfo(null, out var version, out var copyright, out var product, out var location))
            {
                return -1;
            }

            var verStringArray = version.Split('.');
            var majorVersionString = verStringArray.Length != 0 ? verStringArray[0] : "";
            var majorVersionNumber = -1;

            if (int.TryParse(majorVersionString, out majorVersionNumber))
            {
                return majorVersionNumber;
            }

            return -1;
        }

        /// <summary>
        /// Picks the most recently written version folder one level below the candidate folders of
        /// baseDirectory, creating baseDirectory first if it is missing.
        /// </summary>
        static DirectoryInfo GetLastWrittenConfigDirectory(DirectoryInfo baseDirectory, string folderPrefix)
        {
            if (baseDirectory.Exists == false)
            {
                Directory.CreateDirectory(baseDirectory.FullName);
            }

            var lowerCaseFolderPrefix = folderPrefix.ToLower();
            var majorVer = GetMajorVersion();
            // A candidate is a direct subfolder whose lower-cased full path contains the prefix
            // anywhere and which has subfolders of its own.
            var matchingDirs = baseDirectory.GetDirectories().Where(dir => dir.GetDirectories().Length > 0 && dir.FullName.ToLower().Contains(lowerCaseFolderPrefix)).ToList();
            var filteredDirs = new List<DirectoryInfo>();
            var allPreviousDirs = new List<DirectoryInfo>();
            var allSubDirs = new List<DirectoryInfo>();
            matchingDirs.ForEach(dir => allSubDirs.AddRange(dir.GetDirectories()));

            foreach (var item in allSubDirs)
            {
                if (item.Name.StartsWith(majorVer.ToString() + "."))
                {
                    filteredDirs.Add(item);
                }
                else
                {
                    var versionNumberStringArray = item.Name.Split('.');
                    var versionNumberString = versionNumberStringArray.Length != 0 ? versionNumberStringArray[0] : "";
                    var majorVersionNumber = 0;

                    if (int.TryParse(versionNumberString, out majorVersionNumber) && majorVersionNumber < majorVer)
                    {
                        allPreviousDirs.Add(item);
                    }
                }
            }

            // When GetMajorVersion gives -1, folders named with non-negative numbers fall into
            // neither list, so null is returned and the caller copies nothing.
            if (filteredDirs.Count == 0)
            {
                // Candidates are ranked by LastWriteTime, not by version number, so a
                // higher-numbered folder written earlier loses.
                return allPreviousDirs.OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
            }
            else
            {
                return filteredDirs.OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
            }
        }
    }
}
