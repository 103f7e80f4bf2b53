/*
 * Reads a slab stored as a zip archive at the source path and copies parts of it elsewhere. The
 * constructor loads slabtributes from an XML entry, then restores usable areas and location marks.
 * By Version, each of those two restores reads either its own archive entry or values already
 * loaded into Slabtributes, so both depend on the slabtribute load running first. MoveDataFiles
 * extracts the whole archive into a fresh temporary folder and copies a fixed sequence of image,
 * trace and mark files to a local folder or an FTP destination. The sequence stops at the first
 * failed copy, in which case listed destination files are deleted; the temporary folder is removed
 * either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;


namespace SlabImporter.Models
{
    public class DiskSlab : Slab
    {
        /// <summary>
        /// Entry names inside the archive, also used to name most of the copied files at the
        /// destination.
        /// </summary>
        const string ImageFileName = "image.jpg";
        const string ImageMaskFileName = "image.png";
        const string ImageEnhancedFileName = "Enhanced.jpg";
        const string PartialFileName = "partialRes.jpg";
        const string PartialMaskFileName = "partialRes.png";
        const string PartialEnhancedFileName = "partialResEnhanced.jpg";
        const string ThumbnailFileName = "Thumbnail.png";
        const string SlabtributeFileName = "Slabtributes.xml";
        const string MarkupFileName = "Markup.png";
        const string TraceFileName = "Trace.xml";
        const string LocationMarksFileName = "locationMarks.xml";
        const string UnusableTraceFileName = "TraceExtraData.xml";
        const string UnusableTraceAreasFileName = "TraceExtraAreas.xml";

        /// <summary>
        /// Slabtributes must exist before RestoreSlabtributes runs, because the load adds to it and
        /// the version-51 area restore reads from it.
        /// </summary>
        public DiskSlab(string source)
        {
            this.source = source;
            Slabtributes = new Dictionary<string, Slabtribute>();
            RestoreSlabtributes();
        }

        private void RestoreSlabtributes()
        {
            // A null, empty or missing source leaves Slabtributes empty and skips the area and
            // mark restores entirely, so usableAreas and locationMarks keep their prior values.
            if(string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                return;
            }

            // Any failure opening the archive or parsing the XML is swallowed, keeping whatever
            // slabtributes were added before it; the restores below still run.
            try
            {
                // Opened only for reading and disposed before the restores below, which reopen the
                // archive themselves where they need it.
                using (var zip = ZipFile.Open(source, ZipArchiveMode.Read))
                {
                    var slabtributeEntry = zip.Entries.FirstOrDefault(entry => entry.FullName == SlabtributeFileName);
                
                    // Slabs created prior to 2011 do not have slabtribute data.
                    if (slabtributeEntry != null)
                        HandleSlabtributeEntry(slabtributeEntry);
                }
            }
            catch
            {
            }

            // Runs after the slabtribute load because the version-51 area path and the pre-60
            // location marks path both read from Slabtributes.
            RestoreUsableAreas();
            RestoreLocationMarks();
        }

        private void HandleSlabtributeEntry(ZipArchiveEntry slabtributeEntry)
        {
            // Only Slabtributes elements directly under a SerializedSlabtributes root are read;
            // any other root yields no entries. A missing ID, Data, Internal or ReadOnly makes a
            // call below throw, which ends the whole load in the caller's catch.
            var document = XDocument.Load(slabtributeEntry.Open());

            foreach (var element in document.Elements("SerializedSlabtributes").Elements("Slabtributes"))
            {
                var id       = (string)element.Attribute("ID");
                
                // When an ID appears twice, the first element wins and later ones are skipped, so
                // Add never meets a duplicate key.
                if (!Slabtributes.ContainsKey(id))
                {
                    var data       = element.Element("Data").Value;
                    var type       = SlabtributeTypeFromString((string)element.Attribute("Type"));
                    var hidden     = (bool)element.Attribute("Internal");
                    var readOnly   = (bool)element.Attribute("ReadOnly");
                    
                    bool isCustom = false;
                    try // Older versions of slabtribute files (Prior to ~v1.2.x) don't have a Custom field.
                    {
                        // The Any check covers an absent attribute, and the catch covers a value
                        // that cannot convert to bool; both leave isCustom false.
                        if (element.Attributes().Any(attribute => attribute.Name == "Custom"))
                        {
                            isCustom = (bool)element.Attribute("Custom");
                        }
                    }
                    catch
                    {
                    }

                    var definition = new SlabtributeDefinition(id, type, hidden, readOnly, isCustom, false);
                    
                    Slabtributes.Add(id, new Slabtribute(definition, data));
                }
            }
        }

        protected override void RestoreUsableAreas()
        {
            // Version 50 and below, a slab without attributes included (-1), read the separate xml
            // file; later versions read the area from attributes.
            if (Version <= 50)
				RestoreVersion50UsableArea();
            else
				RestoreVersion51UsableArea();
        }

        protected override void RestoreLocationMarks()
        {
            // New in version 60
            if (Version >= 60)
            {
                using (var zip = ZipFile.Open(source, ZipArchiveMode.Read))
                {
                    var entry = zip.Entries.FirstOrDefault(file => file.FullName == LocationMarksFileName);
                    // An archive without this entry leaves locationMarks unchanged.
                    if (entry == null)
                        return;

                    using (var stream = entry.Open())
                    {
                        // The entry's whole text is stored as-is, without parsing.
                        using (var reader = new StreamReader(stream))
                            locationMarks = reader.ReadToEnd();
                    }
                }
            }
            else
            {
                // Slabs before version 60 keep the marks as a slabtribute named LocationMarks.
                locationMarks = GetSlabtributeAsText("LocationMarks");
            }
        }

        private void RestoreVersion50UsableArea()
        {
            // The list is replaced first, so an archive without UsableArea.xml leaves usableAreas
            // empty rather than holding earlier areas.
            usableAreas = new List<UsableArea>();

            // Version 50 and below stores usable area in an xml file, 51 stores in slabtributes.
            using (var zip = ZipFile.Open(source, ZipArchiveMode.Read))
            {
                var usableAreaEntry = zip.Entries.FirstOrDefault(entry => entry.FullName == "UsableArea.xml");

                if (usableAreaEntry == null)
					return;

                using (var stream = usableAreaEntry.Open())
                {
                    var document = XDocument.Load(stream);
					// Each BasicL2D child of the root becomes one area, in document order. The
					// centre comes from the x and y children of a nested Center element.
					var areaElements = document.Root.Elements("BasicL2D");

					foreach(var element in areaElements)
					{
						var areaA        = GetUsableAreaValue(element, "A");
			            var areaB        = GetUsableAreaValue(element, "B");
						var areaC        = GetUsableAreaValue(element, "C");
						var areaD        = GetUsableAreaValue(element, "D");
						var rotation     = GetUsableAreaValue(element, "Rotation");
					    var center       = element.Element("Center");
						var centerX      = GetUsableAreaValue(center, "x");
						var centerY      = GetUsableAreaValue(center, "y");

						usableAreas.Add(new UsableArea {A=areaA, B=areaB, C=areaC, D=areaD, Rotation=rotation, CenterX=centerX, CenterY=centerY});
					}
                }
            }
        }

		/// <summary>
		/// Returns 0 when the child is absent or not a number. The file writes numbers with a dot
		/// in any culture.
		/// </summary>
		private double GetUsableAreaValue(XElement element, string propertyName)
		{
			var child = element.Element(propertyName);
			double value;
			// For example, a child with text 1.25 yields 1.25, and one with text n/a yields 0.
			if(child != null && double.TryParse(child.Value, System.Globalization.CultureInfo.InvariantCulture, out value))
				return value;
			return 0;
		}

        /// <summary>
        /// Always builds exactly one area. Absent attributes leave that value at its default, and
        /// double.Parse throws on text that is not a number; numbers are written with a dot.
        /// </summary>
        private void RestoreVersion51UsableArea()
        {
            // Each Usable* slabtribute fills one field, with UsableX and UsableY going to CenterX
            // and CenterY. For example, UsableA of 12.5 with no other keys gives A = 12.5 and
            // every other field at its default.
            usableAreas = new List<UsableArea>();
            
            var usableArea = new UsableArea();

            // Version 5.1 store this in slabtributes.
            if(Slabtributes.ContainsKey("UsableA"))
				usableArea.A = double.Parse(GetSlabtributeAsText("UsableA"), System.Globalization.CultureInfo.InvariantCulture);

            if(Slabtributes.ContainsKey("UsableB"))
				usableArea.B = double.Parse(GetSlabtributeAsText("UsableB"), System.Globalization.CultureInfo.InvariantCulture);
			
			if(Slabtributes.ContainsKey("UsableC"))
				usableArea.C = double.Parse(GetSlabtributeAsText("UsableC"), System.Globalization.CultureInfo.InvariantCulture);

			if(Slabtributes.ContainsKey("UsableD"))
				usableArea.D = double.Parse(GetSlabtributeAsText("UsableD"), System.Globalization.CultureInfo.InvariantCulture);
			
			if(Slabtributes.ContainsKey("UsableX"))
				usableArea.CenterX = double.Parse(GetSlabtributeAsText("UsableX"), System.Globalization.CultureInfo.InvariantCulture);
			
			if(Slabtributes.ContainsKey("UsableY"))
				usableArea.CenterY = double.Parse(GetSlabtributeAsText("UsableY"), System.Globalization.CultureInfo.InvariantCulture);

			if(Slabtributes.ContainsKey("UsableRotation"))
				usableArea.Rotation = double.Parse(GetSlabtributeAsText("UsableRotation"), System.Globalization.CultureInfo.InvariantCulture);

			usableAreas.Add(usableArea);
        }

        /// <summary>
        /// The returned stream holds the bytes of the slab.calibration entry, or nothing when that
        /// entry is absent. Its position is left at the end of the data, so a reader must rewind it
        /// first; the caller owns and disposes it.
        /// </summary>
        public MemoryStream GetCalibrationStream()
        {
            var memoryStream = new MemoryStream();
            // The bytes are copied out before the archive is disposed at method exit, so the
            // stream stays readable afterwards.
            using var zip = ZipFile.Open(source, ZipArchiveMode.Read);
            var calibrationEntry = zip.Entries.FirstOrDefault(entry => entry.FullName == "slab.calibration");
            if (calibrationEntry == null)
                return memoryStream;

            using (var stream = calibrationEntry.Open())
                stream.CopyTo(memoryStream);
            return memoryStream;
        }

        public bool MoveDataFiles(ConnectionString connectionString, string destination, bool ignorePartialRes = false)
        {
            if (destination.StartsWith("ftp://"))
                return MoveFilesOverFTP(connectionString, destination, ignorePartialRes);
            return MoveFiles(connectionString, destination, ignorePartialRes);
        }

        /// <summary>
        /// Uploads through FTPHelper with the connection string's FTP credentials. Exceptions from
        /// extraction or the helper are not caught; they propagate after the temporary folder is
        /// removed.
        /// </summary>
        private bool MoveFilesOverFTP(ConnectionString connectionString, string destination, bool ignorePartialRes = false)
        {
            // A new GUID per call gives each call its own extraction folder, so concurrent calls
            // do not write into the same folder.
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            bool success = false;

			DirectoryInfo info = null;
            try
            {
                var ftp = new FTPHelper(connectionString.FTPUsername, connectionString.FTPPassword);
                info = Directory.CreateDirectory(tempPath);

                // The whole archive is extracted, though only the named files below are uploaded.
                ZipFile.ExtractToDirectory(source, tempPath);

                ftp.CreateDirectory(destination);


                // Image file.
                var imagePath = Path.Combine(tempPath, ImageFileName);
                var dataImageFilePath = Path.Combine(destination, ImageFileName);
                // A file absent from the archive counts as uploaded. Once success turns false, the
                // && and if (success) guards skip every later upload, so the order below is the
                // upload order and the stopping order.
                success = FTPMoveFileIfExists(imagePath, dataImageFilePath, ftp);

                // Enhanced image file.
                var imageEnhancedPath = Path.Combine(tempPath, ImageEnhancedFileName);
                var dataImageEnhancedFilePath = Path.Combine(destination, ImageEnhancedFileName);
                success = success && FTPMoveFileIfExists(imageEnhancedPath, dataImageEnhancedFilePath, ftp);

                // Annotation file.
                var markupPath = Path.Combine(tempPath, MarkupFileName);
                var dataMarkupFilePath = Path.Combine(destination, MarkupFileName);
                success = success && FTPMoveFileIfExists(markupPath, dataMarkupFilePath, ftp);

                // Image mask file.
                var imageMaskPath = Path.Combine(tempPath, ImageMaskFileName);
                var dataImageMaskFilePath = Path.Combine(destination, ImageMaskFileName);

                if (success)
                    success = FTPMoveFileIfExists(imageMaskPath, dataImageMaskFilePath, ftp);

                var dataPartialFilePath = string.Empty;
                var dataPartialMaskFilePath = string.Empty;
                var dataPartialEnhancedFilePath = string.Empty;
                // When partials are ignored, the three partial paths stay empty, and the cleanup
                // below skips them under the same flag.
                if(!ignorePartialRes)
                {
                    // Partial resolution file.
                    var partialPath = Path.Combine(tempPath, PartialFileName);
                    dataPartialFilePath = Path.Combine(destination, PartialFileName);
                    
                    if(success)
                        success = FTPMoveFileIfExists(partialPath, dataPartialFilePath, ftp);

                    var partialMaskPath = Path.Combine(tempPath, PartialMaskFileName);
                    dataPartialMaskFilePath = Path.Combine(destination, PartialMaskFileName);
                    
                    if(success)
                        success = FTPMoveFileIfExists(partialMaskPath, dataPartialMaskFilePath, ftp);

                    var partialEnhancedPath = Path.Combine(tempPath, PartialEnhancedFileName);
                    dataPartialEnhancedFilePath = Path.Combine(destination, PartialEnhancedFileName);
                    success = success && FTPMoveFileIfExists(partialEnhancedPath, dataPartialEnhancedFilePath, ftp);
                }


                // Thumbnail file.
                var thumbPath = Path.Combine(tempPath, ThumbnailFileName);
                var dataThumbFilePath = Path.Combine(destination, ThumbnailFileName);

                if (success)
                    success = FTPMoveFileIfExists(thumbPath, dataThumbFilePath, ftp);


                // Trace file.
                var tracePath = Path.Combine(tempPath, TraceFileName);
                var dataTraceFilePath = Path.Combine(destination, TraceFileName);

                if (success)
                    success = FTPMoveFileIfExists(tracePath, dataTraceFilePath, ftp);

                // Location Marks file.
                var locationMarksPath = Path.Combine(tempPath, LocationMarksFileName);
                var dataLocationMarksFilePath = Path.Combine(destination, LocationMarksFileName);

                if (success)
                    success = FTPMoveFileIfExists(locationMarksPath, dataLocationMarksFilePath, ftp);

                // Unusable Trace file.
                var unusableTracePath = Path.Combine(tempPath, UnusableTraceFileName);
                var dataUnusableTraceFilePath = Path.Combine(destination, UnusableTraceAreasFileName);

                if (success)
                    success = FTPMoveFileIfExists(unusableTracePath, dataUnusableTraceFilePath, ftp);


                // On failure the listed remote paths are deleted, including any the chain never
                // reached.
                if (!success)
                {
                    ftp.DeleteFile(dataImageFilePath);
                    ftp.DeleteFile(dataImageMaskFilePath);
                    ftp.DeleteFile(dataImageEnhancedFilePath);
                    if (!ignorePartialRes)
                    {
                        ftp.DeleteFile(dataPartialFilePath);
                        ftp.DeleteFile(dataPartialMaskFilePath);
                        ftp.DeleteFile(dataPartialEnhancedFilePath);
                    }
                    ftp.DeleteFile(dataTraceFilePath);
                    ftp.DeleteFile(dataUnusableTraceFilePath);
                }
            }
            finally
            {
                // info stays null only if creating the folder failed, in which case there is
                // nothing to remove.
                if(info != null)
					info.Delete(true);
            }

            return success;
        }

        /// <summary>
        /// Follows the same file sequence as the FTP path but writes into a local destination
        /// folder, created if needed, where each copy overwrites an existing file of the same name.
        /// </summary>
        private bool MoveFiles(ConnectionString connectionString, string destination, bool ignorePartialRes = false)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            bool success = false;

			DirectoryInfo info = null;
            try
            {
                info = Directory.CreateDirectory(tempPath);
				
				ZipFile.ExtractToDirectory(source, tempPath);

				Directory.CreateDirectory(destination);

                // Image file.
                var imagePath = Path.Combine(tempPath, ImageFileName);
                var dataImageFilePath = Path.Combine(destination, ImageFileName);
				// As in the FTP path, a file absent from the archive counts as copied, and the &&
				// chain stops at the first failure. For example, if the mask copy fails, the
				// partial, thumbnail, trace, mark and extra-trace files are never attempted and
				// the method returns false.
				success = MoveFileIfExists(imagePath, dataImageFilePath);

                // Enhanced image file.
                var imageEnhancedPath = Path.Combine(tempPath, ImageEnhancedFileName);
                var dataImageEnhancedFilePath = Path.Combine(destination, ImageEnhancedFileName);
                success = success && MoveFileIfExists(imageEnhancedPath, dataImageEnhancedFilePath);

                // Annotation file.
                var markupPath = Path.Combine(tempPath, MarkupFileName);
                var dataMarkupFilePath = Path.Combine(destination, MarkupFileName);
                success = success && MoveFileIfExists(markupPath, dataMarkupFilePath);

                // Image mask file.
                var imageMaskPath = Path.Combine(tempPath, ImageMaskFileName);
                var dataImageMaskFilePath = Path.Combine(destination, ImageMaskFileName);
                
                success = success && MoveFileIfExists(imageMaskPath, dataImageMaskFilePath);

                string dataPartialFilePath = string.Empty;
                string dataPartialMaskFilePath = string.Empty;
                var dataPartialEnhancedFilePath = string.Empty;

                if(!ignorePartialRes)
                {
                    // Partial resolution file.
                    var partialPath = Path.Combine(tempPath, PartialFileName);
                    dataPartialFilePath = Path.Combine(destination, PartialFileName);

                    success = success && MoveFileIfExists(partialPath, dataPartialFilePath);

                    var partialMaskPath = Path.Combine(tempPath, PartialMaskFileName);
                    dataPartialMaskFilePath = Path.Combine(destination, PartialMaskFileName);

                    success = success && MoveFileIfExists(partialMaskPath, dataPartialMaskFilePath);

                    var partialEnhancedPath = Path.Combine(tempPath, PartialEnhancedFileName);
                    dataPartialEnhancedFilePath = Path.Combine(destination, PartialEnhancedFileName);
                    success = success && MoveFileIfExists(partialEnhancedPath, dataPartialEnhancedFilePath);
                }



                // Thumbnail file.
                var thumbPath = Path.Combine(tempPath, ThumbnailFileName);
                var dataThumbFilePath = Path.Combine(destination, ThumbnailFileName);
                
				success = success && MoveFileIfExists(thumbPath, dataThumbFilePath);


                // Trace file.
                var tracePath = Path.Combine(tempPath, TraceFileName);
                var dataTraceFilePath = Path.Combine(destination, TraceFileName);

				success = success && MoveFileIfExists(tracePath, dataTraceFilePath);

                // Location Marks file.
                var locationMarksPath = Path.Combine(tempPath, LocationMarksFileName);
                var dataLocationMarksFilePath = Path.Combine(destination, LocationMarksFileName);

                success = success && MoveFileIfExists(locationMarksPath, dataLocationMarksFilePath);

                // Unusable Trace file.
                var unusableTracePath = Path.Combine(tempPath, UnusableTraceFileName);
                var dataUnusableTraceFilePath = Path.Combine(destination, UnusableTraceAreasFileName);

				success = success && MoveFileIfExists(unusableTracePath, dataUnusableTraceFilePath);

                if(!success)
                {
                    // Clean up all of those successfully moved files.
                    RemoveFileIfExists(dataImageFilePath);
                    RemoveFileIfExists(dataImageMaskFilePath);
                    RemoveFileIfExists(dataImageEnhancedFilePath);
                    if (!ignorePartialRes)
                    {
                        RemoveFileIfExists(dataPartialFilePath);
                        RemoveFileIfExists(dataPartialMaskFilePath);
                        RemoveFileIfExists(dataPartialEnhancedFilePath);
                    }
                    RemoveFileIfExists(dataTraceFilePath);
                    RemoveFileIfExists(dataUnusableTraceFilePath);
                    RemoveFileIfExists(dataLocationMarksFilePath);
                }
            }
            finally
            {
                // Removing the temporary folder also discards the extracted sources, which,
                // together with the copies, is what makes this a move.
                if(info != null)
                    info.Delete(true);
            }

            return success;
        }

		/// <summary>
		/// Used by MoveFiles to roll back copied files after a failure.
		/// </summary>
		private void RemoveFileIfExists(string file)
		{
			if(!File.Exists(file))
				return;
			File.Delete(file);
		}

		/// <summary>
		/// Reads the whole extracted file into memory and returns the helper's write result. A
		/// missing source returns true so that absent files do not fail the sequence.
		/// </summary>
		private bool FTPMoveFileIfExists(string source, string destination, FTPHelper helper)
		{
			if(!File.Exists(source))
				return true;

			var content = File.ReadAllBytes(source);
			return helper.WriteFile(destination, content);
		}

		/// <summary>
		/// Copies by reading all bytes and writing them, overwriting any existing destination; the
		/// source stays in the temporary folder. A missing source returns true, and any copy
		/// exception deletes the destination and returns false instead of throwing.
		/// </summary>
		private bool MoveFileIfExists(string source, string destination)
		{
			if(!File.Exists(source))
				return true;

            try
            {
                System.IO.File.WriteAllBytes(destination, System.IO.File.ReadAllBytes(source));
            }
            catch
            {
                System.IO.File.Delete(destination);
                return false;
            }

            return true;
		}
    }
}
