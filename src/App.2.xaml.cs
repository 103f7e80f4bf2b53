using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Windows;
using SlabImporter.ViewModels;

namespace SlabImporter
{
    public class App : Application
    {
        private MainViewModel viewModel;

        const string MemoryMappedName = "GallevanSlabImporterMMF";
        private const string MemoryMappedMutexName = "GallevanSlabImporterMutex";

        public static void SplitVersion(string version, out int year, out int month, out int bugVersion)
        {
            var verList = version.Split('.');

            var culInvarianVersion = CultureInfo.GetCultureInfo("en-US");

            if (verList.Length == 3)
            {
                int.TryParse(verList[0], NumberStyles.Any, culInvarianVersion.NumberFormat, out year);
                int.TryParse(verList[1], NumberStyles.Any, culInvarianVersion.NumberFormat, out month);
                int.TryParse(verList[2], NumberStyles.Any, culInvarianVersion.NumberFormat, out bugVersion);
            }
            else
            {
                year = month = bugVersion = -1;
            }
        }

        List<string> GetStartupFiles(string[] args)
        {
            var filesToValidate = new List<string>();

            foreach (var arg in args)
            {
                var ext = Path.GetExtension(arg);

                if (string.Compare(ext, ".slab", true) == 0 || string.Compare(ext, ".slabpack", true) == 0)
                    filesToValidate.Add(Path.GetFullPath(arg));
            }

            return filesToValidate;
        }

        private void UpdateMemoryMappedFile(string[] args)
        {
            using (var mutex = new Mutex(false, MemoryMappedMutexName))
            {
                try
                {
                    mutex.WaitOne();

                    var argsAsChars = string.Join("|", args).ToCharArray();

                    using (var mmf = MemoryMappedFile.OpenExisting(MemoryMappedName))
                    {
                        // see: http://msdn.microsoft.com/en-us/library/dd267596.aspx
                        // original version of this pass filename in a char buffer
                        // scaling up to treat this like a queue
                        // first 4 bYtes is a count of how many chars are being stored
                        // remaining chars are the filenames concatenanted w/ | separators
                        // mutex controlls on the shared memory ensures one writer at a time across processes
                        using (var accessor = mmf.CreateViewAccessor())
                        {

                            var prevDataCount = accessor.ReadInt32(0);

                            var prevData = new byte[prevDataCount];

                            accessor.ReadArray(8, prevData, 0, prevData.Length);
                            var toWrite = Encoding.Unicode.GetBytes(argsAsChars);
                            if (prevDataCount == 0)
                            {
                                accessor.WriteArray(8, toWrite, 0, (toWrite).Length);
                            }
                            else
                            {
                                var strArg = "|" + string.Join("|", args);
                                toWrite = Encoding.Unicode.GetBytes(strArg);

                                accessor.WriteArray(8 + prevDataCount, toWrite, 0, (toWrite).Length);
                            }

                            accessor.Write(0, prevDataCount + toWrite.Length);
                        }
                    }
                }
                catch
                {

                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            bool isNewInstance;
            using (var mutex = new Mutex(true, "Global\\GallevanSlabImporter", out isNewInstance))
            {
                if (!isNewInstance)
                {
                    UpdateMemoryMappedFile(e.Args);
                    Shutdown();
                }
                else
                {
                    SettingsHelper.ValidateConfigExists("SlabImporter.exe");

                    SettingsHelper.LoadSettings(SlabImporter.Properties.Settings.Default);
                    CreateMainWindowDialog(e.Args);
                }
            }
        }

        private void CreateMainWindowDialog(string[] args)
        {
            var fileNames = GetStartupFiles(args);

            using (MemoryMappedFile.CreateNew(MemoryMappedName, 1024 * 1024, MemoryMappedFileAccess.ReadWrite))
            {
                viewModel = new MainViewModel(fileNames);

                var m = new MainWindow(viewModel);

                m.ShowDialog();
                m.Dispose();
                viewModel.Dispose();
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.Startup += new StartupEventHandler(this.App_OnStartup);
        }

        [STAThread]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
