using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace SlabImporter
{
    public static class SettingsHelper
    {
        public static void ValidateConfigExists(string folderPrefix)
        {
            var configPath = GetConfigDirectoryInfo();

            // Nothing is done when the config location cannot be resolved, or when the folder for
            // this version already exists.
            if (configPath == null || Directory.Exists(configPath.ToString())) return;

            // Two levels up from the version folder is the folder that holds the per-exe folders,
            // each of which holds version folders.
            var latestConfig = GetLastWrittenConfigDirectory(configPath.Parent.Parent, folderPrefix);
            if (latestConfig == null) return;

            try
            {
                Directory.CreateDirectory(configPath.ToString());

                var files = Directory.GetFiles(latestConfig.FullName, "*.*");
                foreach (var s in files)
                {
                    var fileName = Path.GetFileName(s);
                    var destFile = Path.Combine(configPath.ToString(), fileName);
                    // Files already present in the new folder are kept as they are.
                    if (!File.Exists(destFile))
                        File.Copy(s, destFile);
                }
            }
            catch { }
        }

        public static bool AddSetting(ApplicationSettingsBase s, string name, Type type, object defaultValue)
        {
            // A duplicate name returns false and leaves the existing property unchanged.
            foreach (var item in s.Properties)
            {
                var property = (SettingsProperty)item;
                if (property.Name == name) return false;
            }

            var sentinelSetting = new SettingsProperty(name);
            sentinelSetting.DefaultValue = defaultValue;
            sentinelSetting.IsReadOnly = false;
            sentinelSetting.PropertyType = type;

            // The provider and the user-scope attribute make the added property load and save
            // through user.config like designer-generated settings.
            sentinelSetting.Provider = s.Providers["LocalFileSettingsProvider"];
            sentinelSetting.Attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            // String serialization covers simple types such as the bool flag.
            sentinelSetting.SerializeAs = SettingsSerializeAs.String;

            s.Properties.Add(sentinelSetting);

            return true;
        }

        public static SettingsProperty GetSetting(ApplicationSettingsBase s, string settingName)
        {
            var setting =
                s.Properties.Cast<SettingsProperty>()
                    .Where(item => item.Name == settingName)
                    .FirstOrDefault();

            return setting;
        }

        private static bool settingsErrorShown = false;

        public static void LoadSettings(ApplicationSettingsBase s)
        {
            if (s == null) return;

            try
            {
                // add a config entry that we can flag to indicate when we should call settings.Upgrade() - since calling upgrade
                // will blow away the previous settings every time (and for some reason the auto-created methods to trigger this
                // flag aren't working) - we need it to only happen once and if we use an initial value of "AppSettings" - that
                // should still smoothly transfer settings

                var settingUpdateName = "ShouldUpdateSettings";
                var needsAdd = GetSetting(s, settingUpdateName) == null;

                var sentinelSetting =
                    s.Properties.Cast<SettingsProperty>()
                        .Where(item => item.Name == settingUpdateName)
                        .FirstOrDefault();

                // The upgrade runs when the flag property is missing or its stored value is still
                // true. Once false has been saved, later starts skip it, so Upgrade does not
                // overwrite settings on every launch.
                if (needsAdd || (sentinelSetting != null && (bool)s[settingUpdateName]))
                {
                    TransferOldConfigFilesAndUpgradeSettings(s);

                    // don't need to add if we already have it
                    if (needsAdd)
                        AddSetting(s, settingUpdateName, typeof(bool), true);

                    // Clearing the flag before Save is what makes the upgrade happen only once for
                    // this settings file.
                    s[settingUpdateName] = false;

                    s.Save();
                }
            }
            catch (Exception ex)
            {
                // Only configuration errors wrapped as the inner exception are handled. Any other
                // exception leaves the settings untouched and is dropped silently.
                var confEx = ex.InnerException as ConfigurationErrorsException;
                if (confEx == null) return;

                var filename = confEx.Filename;

                // This flag limits the warning to once per process, even if several settings
                // objects fail.
                if (!settingsErrorShown)
                {
                    MessageBox.Show(
                        "Your settings have become corrupt, and Gallevan needed to delete them in order to run.  Restart Gallevan and update your preferences.",
                        "Warning");
                    settingsErrorShown = true;
                }

                // Deleting the file the error names lets the next start fall back to default
                // values, which is why the message asks for a restart.
                File.Delete(filename);
            }
        }

        static string GetDataDirectory()
        {
            Configuration config = null;
            try
            {
                // Opening the per-user configuration can throw. In that case the exe folder is
                // used as the data directory.
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch
            {
                // this is possible due to the samples not having writable data folders
                // by default - so default to exe location as just a fallback scenario
                return AppDomain.CurrentDomain.BaseDirectory;
            }

            // This is the folder that holds user.config, i.e. the version folder.
            return Path.GetDirectoryName(config.FilePath);
        }

        public static void TransferOldConfigFilesAndUpgradeSettings(ApplicationSettingsBase settings, Action<ApplicationSettingsBase> action = null)
        {
            var setting = settings.Properties.Cast<SettingsProperty>().Where(item => item.Name == "ConfigPath").FirstOrDefault();
            if (setting == null)
            {
                settings.Upgrade();
                return;
            }

            var previousConfigPath = string.Empty;

            try
            {
                // GetPreviousVersion is read before Upgrade, because Upgrade replaces the current
                // values. If it throws, the path stays empty and the version-folder fallback below
                // is used.
                previousConfigPath = (string) settings.GetPreviousVersion("ConfigPath");
            }
            catch { }

            settings.Upgrade();

            var configPath = GetDataDirectory(); // this gives us exe/user.config/version - need to go up one level

            try
            {
                settings["ConfigPath"] = configPath;
            }
            catch { }

            if (string.IsNullOrEmpty(previousConfigPath))
            {
                // fallback to latest version config for the exe and don't assume a user config is stored at this moment
                var configDir = new FileInfo(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath).Directory;

                var CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                // Every sibling folder name must parse as a Version. Any other name makes the
                // Version constructor throw here, outside a try block. Only versions lower than
                // the running assembly are kept, and the newest of those is picked.
                var lastDirWithConfig = (from dir in configDir.Parent.GetDirectories()
                                         let dirVer = new { Dir = dir, Ver = new Version(dir.Name) }
                                         where dirVer.Ver < CurrentVersion
                                         orderby dirVer.Ver descending
                                         select dirVer)
                                         .FirstOrDefault();
                if (lastDirWithConfig == null) return;

                previousConfigPath = lastDirWithConfig.Dir.FullName;
            }

            if (string.IsNullOrEmpty(previousConfigPath) || string.IsNullOrEmpty(configPath)) return;

            try
            {
                if (!Directory.Exists(configPath))
                    Directory.CreateDirectory(configPath);

                var files = Directory.GetFiles(previousConfigPath, "*.*");

                foreach (var s in files)
                {
                    var fileName = Path.GetFileName(s);
                    // user.config is skipped because Upgrade has already carried its values over.
                    // Copying it could overwrite the upgraded file.
                    if (string.Equals(fileName, "user.config", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    var destFile = Path.Combine(configPath, fileName);
                    // Existing files are never overwritten, so a file already present in the new
                    // folder wins.
                    if (!File.Exists(destFile))
                        File.Copy(s, destFile);
                }
            }
            catch { }
        }

        static DirectoryInfo GetConfigDirectoryInfo()
        {
            try
            {
                return new FileInfo(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath)
                                                .Directory;

            }
            catch
            {
                return null;
            }
        }

        #region Reflection Helpers
        public static bool GetAssemblyInfo(string productName, out string version, out string copyright, out string product, out string location)
        {
            product = null;
            copyright = null;
            version = null;
            location = null;
            // Look through all assemblies in the current app domain
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Get the assembly name
                AssemblyName assemblyName = assembly.GetName();
                // See if it matches
                var isMatch = false;
                try
                {
                    location = assembly.Location;
                }
                catch
                {
                    // pointing to an assembly archive - referenced from Logger
                    location = string.Empty;
                }

                var lastWrite = File.Exists(location) ? File.GetLastWriteTime(location).ToLongDateString() : "unknown";
                if (lastWrite != "unknown")
                {
                    if (string.IsNullOrWhiteSpace(productName)
                        && location.Contains(".exe") && !location.Contains("vshost"))
                    {
                        isMatch = true;
                    }
                }
                foreach (var attrb in assembly.GetCustomAttributes(false))
                {
                    var attrProd = attrb as AssemblyProductAttribute;
                    if (attrProd != null)
                        product = attrProd.Product;
                    else
                    {
                        var attrFileVer = attrb as AssemblyFileVersionAttribute;
                        if (attrFileVer != null)
                            version = attrFileVer.Version;
                        else
                        {
                            var attrCopy = attrb as AssemblyCopyrightAttribute;
                            if (attrCopy != null)
                                copyright = attrCopy.Copyright;
                            else
                            {
                                var attrCompany = attrb as AssemblyCompanyAttribute;
                                // The scan stops at the first company attribute from a company
                                // other than the expected one. Attributes after it are not read
                                // for that assembly.
                                if (attrCompany != null && !attrCompany.Company.Contains("Lormenia Designs"))
                                    break;
                            }
                        }
                    }
                }

                if (isMatch || product == productName && !string.IsNullOrEmpty(productName)) return true;

            }

            product = null;
            copyright = null;
            version = null;
            location = null;
            return false;
        }
        #endregion

        private static int GetMajorVersion()
        {
            string version;
            string copyright;
            string product;
            string location;

            // With a null product name, the first loaded .exe assembly whose file exists,
            // excluding the vshost host, is the match.
            GetAssemblyInfo(null, out version, out copyright, out product, out location);

            var verList = version.Split('.');

            var apiSet = verList.Length > 0 ? verList[0] : "";

            var iapiSet = -1;

            if (int.TryParse(apiSet, out iapiSet)) return iapiSet;

            return -1;
        }


        private static DirectoryInfo GetLastWrittenConfigDirectory(DirectoryInfo baseDirectory, string folderPrefix)
        {
            if (!baseDirectory.Exists)
                Directory.CreateDirectory(baseDirectory.FullName);

            var lowerCaseFolderPrefix = folderPrefix.ToLower();
            var curMajorVersion = GetMajorVersion();

            // Only folders whose path contains the prefix and which hold at least one version
            // subfolder are considered.
            var topDirs = baseDirectory.GetDirectories().Where(dir => dir.GetDirectories().Length > 0
                && dir.FullName.ToLower().Contains(lowerCaseFolderPrefix)).ToList();

            // build a list of all sub dirs with current API release versions first, then other versions
            // we can skip a version when doing an upgrade as long as the internal API version - the first number
            // in the version doesn't change - this corresponds to product releases - so we should support seemless
            // upgrades as long as this integer doesn't change

            var curMajorDirs = new List<DirectoryInfo>();
            var otherMajorDirs = new List<DirectoryInfo>();
            var allSubDirs = new List<DirectoryInfo>();

            topDirs.ForEach(dir => allSubDirs.AddRange(dir.GetDirectories()));

            foreach (var subDir in allSubDirs)
            {
                if (subDir.Name.StartsWith(curMajorVersion.ToString()))
                    curMajorDirs.Add(subDir);
                else
                {
                    var verList = subDir.Name.Split('.');

                    var apiSet = verList.Length > 0 ? verList[0] : "";

                    var iapiSet = 0;

                    // Folders from newer majors are left out, so settings are never taken from a
                    // later product release.
                    if (int.TryParse(apiSet, out iapiSet) && iapiSet < curMajorVersion)
                        otherMajorDirs.Add(subDir);
                }
            }

            // Folders from the current major take priority. Within a group, the most recently
            // written folder wins.
            if (curMajorDirs.Count == 0)
                return
                    otherMajorDirs.OrderByDescending(x => x.LastWriteTime)
                                  .FirstOrDefault();
            else
                return
                    curMajorDirs.OrderByDescending(x => x.LastWriteTime)
                        .FirstOrDefault();
        }
    }
}
