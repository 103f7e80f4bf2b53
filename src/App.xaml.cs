/*
 * Keeps the importer to a single running instance. The first process loads settings, creates a
 * named shared-memory block and shows the main window modally. Any later process appends its
 * command-line arguments to that block under a named mutex, then shuts down. The block holds a
 * byte count at offset 0 and UTF-16 text from offset 8, with entries separated by '|'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Windows;
using SlabImporter.Properties;
using SlabImporter.ViewModels;
namespace SlabImporter
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		MainViewModel viewModel;
		/// <summary>
		/// Name shared by the first instance, which creates the mapping, and later instances, which
		/// only open it.
		/// </summary>
		internal const string MemoryMappedName = "GallevanSlabImporterMMF";
		/// <summary>
		/// Serializes access to the mapping's length header and text, so two later instances cannot
		/// append at the same time.
		/// </summary>
		internal const string MemoryMappedMutexName = "GallevanSlabImporterMutex";

		/// <summary>
		/// Expects exactly three dot-separated parts, e.g. "2019.3.1" gives 2019, 3 and 1; any
		/// other count sets all three to -1, and a part that fails to parse comes out as 0.
		/// </summary>
		static public void SplitVersion(string version, out int year, out int month, out int bugVersion)
		{
			string[] pieces = version.Split('.');
			CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en-US");
			if (pieces.Length == 3)
			{
				int.TryParse(pieces[0], NumberStyles.Any, cultureInfo.NumberFormat, out year);
				int.TryParse(pieces[1], NumberStyles.Any, cultureInfo.NumberFormat, out month);
				int.TryParse(pieces[2], NumberStyles.Any, cultureInfo.NumberFormat, out bugVersion);
			}
			else
			{
				year = -1;
				month = -1;
				bugVersion = -1;
			}
		}

		/// <summary>
		/// Keeps arguments ending in .slab or .slabpack, compared case-insensitively (so "A.SLAB"
		/// is kept and "a.txt" dropped), preserving their order.
		/// </summary>
		List<string> GetStartupFiles(string[] args)
		{
			List<string> files = new List<string>();
			foreach (string s in args)
			{
				//The provided path is relative to the system32 directory, 
				//so we must retrieve the full path.
				string ext = Path.GetExtension(s);
                if (string.Compare(ext, ".slab", true) == 0 || string.Compare(ext, ".slabpack", true) == 0)
                {
                    files.Add(Path.GetFullPath(s));
                }
			}
			return files;
		}

		void UpdateMemoryMappedFile(string[] args)
		{
			//Set a 1MB memory mapped file with the file name to open
			using (var mutex = new Mutex(false, MemoryMappedMutexName))
			{
				try
				{
					mutex.WaitOne();

					char[] fileNames = string.Join("|", args).ToCharArray();
					using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(MemoryMappedName))
					{
						using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
						{
							// The header counts bytes, not characters: forwarding "a.slab" stores
							// 12, because UTF-16 uses two bytes per character here.
							int recordLength = accessor.ReadInt32(0);
							byte[] existing = new byte[recordLength];
							accessor.ReadArray(8, existing, 0, existing.Length);

							byte[] data = Encoding.Unicode.GetBytes(fileNames);
							if (recordLength == 0)
							{
								accessor.WriteArray(8, data, 0, data.Length);
							}
							else //append
							{
								// Appending starts with a separator so earlier entries stay split,
								// e.g. a stored 12 plus "|b.slab" (14 bytes) written at offset 20
								// gives a new length of 26.
								string appended = "|" + string.Join("|", args);
								data = Encoding.Unicode.GetBytes(appended);
								accessor.WriteArray(8 + recordLength, data, 0, data.Length);
							}
							// The header is updated only after the text is written, so it covers
							// both the old and the new bytes.
							accessor.Write(0, recordLength + data.Length);
						}
					}
				}
				catch
				{
					//Not much we can do abount it
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		void App_OnStartup(object sender, StartupEventArgs e)
		{
			//Ensure single instance
			bool isNew;
			// The mutex is requested as initially owned and kept for the whole using block, which
			// spans the modal window, so isNew is false for any process started while the first
			// one runs.
			using (var mutex = new Mutex(true, "Global\\GallevanSlabImporter", out isNew))
			{
				if (!isNew)
				{
					// Unlike the first instance, this forwards every argument unfiltered; the
					// .slab/.slabpack check does not run here.
					UpdateMemoryMappedFile(e.Args);
					Shutdown();
					return;
				}

				SettingsHelper.ValidateConfigExists("SlabImporter.exe");
				SettingsHelper.LoadSettings(Settings.Default);
				CreateMainWindowDialog(e.Args);
			}
		}

		void CreateMainWindowDialog(string[] args)
		{
			var files = GetStartupFiles(args);
			// A later instance that starts before this line runs finds no mapping, so OpenExisting
			// throws and the catch discards its arguments; the mapping lives until the window
			// closes.
			using (MemoryMappedFile.CreateNew(MemoryMappedName, 1024 * 1024, MemoryMappedFileAccess.ReadWrite))
			{
				viewModel = new MainViewModel(files);
				var mainWindow = new MainWindow(viewModel);
				mainWindow.ShowDialog();
				// The window is disposed before the view model it was built on.
				mainWindow.Dispose();
				viewModel.Dispose();
			}
		}
	}
}
