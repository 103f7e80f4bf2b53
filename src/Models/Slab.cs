using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using SlabImporter.DAL;
using SlabImporter.Properties;

namespace SlabImporter.Models
{
    /// <summary>
    /// Holds a slab's attributes keyed by name and loads derived data lazily. Disposing it closes
    /// the thumbnail archive, which the Thumbnail getter opens.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Reviewed. Suppression is OK here.")]
    public class Slab : IDisposable, INotifyPropertyChanged
    {
        protected string source;
        private ZipArchive thumbnailArchive;           // <Source>\Thumbnail.png
        protected List<UsableArea> usableAreas;
        protected string locationMarks;
        private Guid? calibrationID;
        public BitmapImage thumbnail;
        private bool disposedValue;

        /// <summary>
        /// Construct a new (empty) Slab.
        /// </summary>
        public Slab()
        {
            Slabtributes = new Dictionary<string, Slabtribute>();
        }

        /// <summary>
        /// Keys are expected to match each entry's Definition.Name. Lookups here use the key,
        /// except GetVersion, which matches on the definition name.
        /// </summary>
        public Dictionary<string, Slabtribute> Slabtributes { get; protected set; }

        // Public properties
        public int Version
        {
            get
            {
                // -1 means not yet computed. GetVersion also returns -1 when it cannot tell, and
                // then the attributes are read again on every access.
                if (version == -1)
                {
                    version = this.GetVersion();
                }

                return version;
            }

            set
            {
                // Assigning -1 forces the version to be recomputed from the attributes on the next
                // read.
                if (version != value)
                {
                    version = value;
                }
            }
        }

        public bool Version1Slab
        {
            get
            {
                // True when the UniqueID attribute is missing, or when its value is null or empty.
                return string.IsNullOrEmpty(GetSlabtributeAsText("UniqueID"));
            }
        }

        public Guid UniqueID
        {
            get
            {
                var uniqueID = GetSlabtributeAsText("UniqueID");
                // A missing or unparsable UniqueID gives a new random GUID on every read, so two
                // reads can return different values.
                if (!Guid.TryParse(uniqueID, out var uid))
                {
                    return Guid.NewGuid();
                }
                return uid;
            }
        }

        public bool Exists { get; set; }

        /// <summary>
        /// Set the UsableAreas property equal to a usable area, and update the Slabtributes collection.
        /// </summary>
        /// <param name="usableArea">The usable area</param>
        public void SetUsableArea(UsableArea usableArea)
        {
            // Update the usableAreas collection
            usableAreas = new List<UsableArea>();
            // This replaces any restored areas, so afterwards the list holds only this one area.
            usableAreas.Add(usableArea);

            // Each corner, centre offset and rotation is stored in its own numeric Usable*
            // attribute.
            var usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableA", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableA", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.A));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableB", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableB", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.B));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableC", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableC", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.C));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableD", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableD", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.D));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableX", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableX", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.CenterX));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableY", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableY", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.CenterY));
            usableAreaSlabtributeTypeDefinition = new SlabtributeDefinition("UsableRotation", SlabtributeDefinition.SlabtributeType.Numeric, false, false, false, false);
            SetUsableSizeSlabtribute("UsableRotation", new Slabtribute(usableAreaSlabtributeTypeDefinition, usableArea.Rotation));
        }

        private void SetUsableSizeSlabtribute(string name, Slabtribute value)
        {
            // An existing entry keeps its current definition, and only its value is overwritten.
            if (Slabtributes.ContainsKey(name))
            {
                Slabtributes[name].Value = value.Value;
            }
            else
            {
                Slabtributes.Add(name, value);
            }
        }    

        public List<UsableArea> UsableAreas
        {
            get
            {
                // Restoring is left to subclasses. The base RestoreUsableAreas does nothing.
                if (usableAreas == null)
                {
                    this.RestoreUsableAreas();
                }

                return usableAreas;
            }
        }

        public string LocationMarks
        {
            get
            {
                return locationMarks;
            }

            set
            {
                locationMarks = value;
            }
        }

        protected virtual void RestoreUsableAreas()
        {
        }

        protected virtual void RestoreLocationMarks()
        {
        }

        /// <summary>
        /// The -1 sentinel is read by the Version getter.
        /// </summary>
        public int version = -1;

        /// <summary>
        /// Gets the value of the specified slabtribute.
        /// </summary>
        /// <param name="slabtributeName">The slabtribute name</param>
        /// <returns>The slabtribute value as text</returns>
        public string GetSlabtributeAsText(string slabtributeName)
        {
            // A missing attribute or a null value both give an empty string.
            string slabtributeValue = string.Empty;
            if (this.Slabtributes.ContainsKey(slabtributeName))
            {
                object value = this.Slabtributes[slabtributeName].Value;
                if (value != null)
                {
                    slabtributeValue = value.ToString();
                }
            }

            // Brand sometimes gets set to a string of NULL, which is not allowed. 0 is ok, though.
            if (slabtributeName == "Brand" && string.IsNullOrEmpty(slabtributeValue))
            {
                slabtributeValue = "0";
            }

            return slabtributeValue;
        }

        /// <summary>
        /// Gets the inventory ID for this slab.
        /// </summary>
        public string InventoryID
        {
            get
            {
                var inventoryId = this.GetSlabtributeAsText("InventoryID");
                // Falls back to SourceID when no InventoryID value is present. The setter only
                // ever writes InventoryID.
                if (string.IsNullOrEmpty(inventoryId))
                {
                    inventoryId = this.GetSlabtributeAsText("SourceID");
                }

                return inventoryId;
            }

            set
            {
                if (!this.Slabtributes.ContainsKey("InventoryID"))
                {
                    this.Slabtributes.Add("InventoryID", new Slabtribute(new SlabtributeDefinition("InventoryID", SlabtributeDefinition.SlabtributeType.Text32, false, false, false, false), value));
                }
                else
                {
                    this.Slabtributes["InventoryID"].Value = value;
                }

                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets the GUID for the calibration.
        /// </summary>
        public Guid? CalibrationID
        {
            get
            {
                // Once a value has been read it is cached. An unparsable value is cached as
                // Guid.Empty. A missing attribute or null value returns null and is not cached, so
                // it is checked again on the next read.
                if (this.calibrationID == default(Guid?))
                {
                    var slabtributes = Slabtributes.Where(item => item.Key == "CalibrationUID").Select(x => x.Value);
                    var slabtribute = slabtributes.FirstOrDefault();
                    if (slabtribute != null && slabtribute.Value != null)
                    {
                        Guid parsedGuid;
                        Guid.TryParse(slabtribute.Value.ToString(), out parsedGuid);
                        this.calibrationID = parsedGuid;
                    }
                    else
                    {
                        return null;
                    }
                }

                return this.calibrationID;
            }
        }

        /// <summary>
        /// Gets the name of the calibration.
        /// </summary>
        public string CalibrationName
        {
            get
            {
                var slabtributes = Slabtributes.Where(item => item.Key == "Calibration").Select(x => x.Value);
                var slabtribute = slabtributes.FirstOrDefault();
                if (slabtribute == null)
                {
                    return null;
                }

                return slabtribute.Value?.ToString();
            }
        }

        private int GetVersion()
        {
            // Returns -1 when there are no attributes, no Version attribute, or a Version value
            // that is missing or not a number. The number is written with a dot in any culture.
            if (Slabtributes.Count == 0)
            {
                return -1;
            }

            // This matches on Definition.Name rather than on the dictionary key.
            var items = Slabtributes.Where(item => item.Value.Definition.Name == "Version").Select(item => item.Value);
            var slabtribute = items.FirstOrDefault();
            if (slabtribute == null)
            {
                return -1;
            }

            double version = -1;
            if (!double.TryParse(slabtribute.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out version))
            {
                return -1;
            }

            // Exact equality works here because parsing "3.3" yields the same double as the
            // literal 3.3. For example, "3.2" gives 59 and "2.4" gives 51.
            if (version == 3.3)
            {
                return 60;
            }

            if (version == 3.2)
            {
                return 59;
            }

            if (version == 3.0)
            {
                return 51;
            }

            if (version == 2.3 || version == 2.4 || version == 2.5)
            {
                return 51;
            }

            // legacy version could either be v2.2 or v2.1.
            if (version == 2.1 || version == 2.2)
            {
                // Slab51 renames Width, Length and Thickness, so finding all three under their old
                // names means the slab is still at 50.
                if (Slabtributes.ContainsKey("Width") && Slabtributes.ContainsKey("Length") && Slabtributes.ContainsKey("Thickness"))
                {
                    return 50;
                }
                else
                {
                    return 51;
                }
            }

            // Any other number is truncated to an integer version, so "57" and "57.9" both give
            // 57.
            return (int)version;
        }

        public BitmapImage Thumbnail
        {
            get
            {
                if (this.thumbnail == null)
                {
                    // The archive stays open after the first read because the bitmap streams from
                    // one of its entries. It is closed only by Dispose.
                    thumbnailArchive = ZipFile.Open(source, ZipArchiveMode.Read);
                    // Only an entry at the archive root matches, and the name is compared
                    // case-insensitively.
                    ZipArchiveEntry entry = thumbnailArchive.Entries.FirstOrDefault((entry) => string.Compare(entry.FullName, "Thumbnail.png", true) == 0);
                    thumbnail = new BitmapImage();
                    // If there is no entry, an uninitialised BitmapImage is cached and returned,
                    // so the archive is not searched again.
                    if (entry != null)
                    {
                        thumbnail.BeginInit();
                        thumbnail.StreamSource = entry.Open();
                        thumbnail.EndInit();
                    }
                }

                return thumbnail;
            }
        }

        /// <summary>
        /// Downgrade the current trace header if the current trace is mapped to an older write trace header version.
        /// </summary>
        public bool DowngradeTraceHeader { get; set; }

        protected SlabtributeDefinition.SlabtributeType SlabtributeTypeFromString(string slabtributeType)
        {
            // Names must match exactly, including case. Unrecognised names map to All, and
            // Unknown, Label and Hierarchy are never returned.
            switch (slabtributeType)
            {
                case "Choice":
                    return SlabtributeDefinition.SlabtributeType.Choice;

                case "Numeric":
                    return SlabtributeDefinition.SlabtributeType.Numeric;

                case "Currency":
                    return SlabtributeDefinition.SlabtributeType.Currency;

                case "Boolean":
                    return SlabtributeDefinition.SlabtributeType.Boolean;

                case "Text32":
                    return SlabtributeDefinition.SlabtributeType.Text32;

                case "TextBlob":
                    return SlabtributeDefinition.SlabtributeType.TextBlob;

                case "Date":
                    return SlabtributeDefinition.SlabtributeType.Date;

                case "L":
                    return SlabtributeDefinition.SlabtributeType.L;

                default:
                    return SlabtributeDefinition.SlabtributeType.All;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property name is filled in by the caller, so the InventoryID setter raises
        /// "InventoryID".
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // After the first call, further calls do nothing. Only the thumbnail archive is
            // released.
            if (!disposedValue)
            {
                if (disposing)
                {
                    thumbnailArchive?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The UsableArea represents the maximum rectangular region with only clear inventory. The usable
        /// area is defined by vertices A, B, C, and D, with a rectangular white space region between B and C.
        /// The center of the usable area regions is given by horizontal offset x and vertical offset y. The
        /// dimensions are in inches and the rotation angles are in degrees.
        ///
        /// A = (0, 0);   B = (0, h); C = (w, h);   D = (w, 0);   x=C.x    y=C.y             
        /// Width  = w = dA = dB
        /// Height = h = dA = dC
        /// rotation angle = 0
        ///
        ///    ---A------B--
        ///    |  |      |
        ///    |  |      |
        ///    |  |      |
        ///    ---------C--
        ///    |         |
        ///    |         |
        ///    |         |
        ///    ---D-------
        /// </summary>
        public class UsableArea
        {
            /// <summary>
            /// Gets or sets the x-coordinate for A vertex
            /// </summary>
            public double A { get; set; }

            /// <summary>
            /// Gets or sets the y-coordinate for B vertex
            /// </summary>
            public double B { get; set; }

            /// <summary>
            /// Gets or sets the x-coordinate for C vertex
            /// </summary>
            public double C { get; set; }

            /// <summary>
            /// Gets or sets the y-coordinate for D vertex
            /// </summary>
            public double D { get; set; }

            /// <summary>
            /// Gets or sets the offset of the center of the usable area region from the
            /// center of the slab in the x-direction.
            /// </summary>
            public double CenterX { get; set; }

            /// <summary>
            /// Gets or sets the offset of the center of the usable area region from the
            /// center of the slab in the y-direction.
            /// </summary>
            public double CenterY { get; set; }

            /// <summary>
            /// Gets or sets the rotation angle between the usable area region and the
            /// slab itself where zero rotation means the rectangular white space and the
            /// slab are aligned.
            /// </summary>
            public double Rotation { get; set; }

            /// <summary>
            /// Gets the area of the usable area.
            /// </summary>
            public double Area { get { return (A * D) - ((A - C) * (D - B)); } }
        }
    }
}
