using Jint;
using SlabImporter.DAL;

namespace SlabImporter.Models
{
    /// <summary>
    /// How one local slabtribute of a company's brand gets its value on import: kept (Default),
    /// taken from another slabtribute, or computed by a JavaScript script.
    /// </summary>
    public class PropertyConversion
    {
        public PropertyConversion(Guid conversionID, Guid companyUID, SlabtributeDefinition localDefinition)
        {
            ConversionID = conversionID;
            CompanyUID = companyUID;
            LocalDefinition = localDefinition;
        }

        public Guid ConversionID { get; private set; }

        public Guid CompanyUID { get; private set; }

        public SlabtributeDefinition LocalDefinition { get; private set; }

        public SlabtributeDefinition RemoteDefinition { get; set; }

        public ConversionType ConversionType { get; set; }

        public string Script { get; set; }

        /// <summary>
        /// The script sees the incoming value as <c>value</c> and the slab's slabtributes by name as
        /// <c>slabtributes</c>; its completion value is the output. A script that throws gives false.
        /// </summary>
        public bool RunScript(object value, List<Slabtribute> slabtributes, out object output)
        {
            output = value;
            if (ConversionType != ConversionType.Script)
            {
                return true;
            }

            try
            {
                var engine = new Engine();
                engine.SetValue("value", value);
                engine.SetValue("slabtributes", slabtributes.GroupBy(s => s.Definition.Name).ToDictionary(g => g.Key, g => g.First().Value));
                output = engine.Evaluate(Script ?? string.Empty).ToObject();
                return true;
            }
            catch (Exception)
            {
                output = null;
                return false;
            }
        }

        /// <summary>
        /// Writes this conversion's Importer.PropertyConversion row. The table has no type column:
        /// a Script row holds the script, a Slabtribute row the remote name, a Default row neither.
        /// </summary>
        public void Save(SlabImporterDataContext database)
        {
            var row = database.PropertyConversions.FirstOrDefault(conversion => conversion.ConversionID == ConversionID);
            if (row == null)
            {
                row = new DAL.PropertyConversion { ConversionID = ConversionID, CompanyUID = CompanyUID };
                database.PropertyConversions.Add(row);
            }

            row.LocalPropertyName = LocalDefinition.Name;
            row.RemotePropertyName = ConversionType == ConversionType.Slabtribute ? RemoteDefinition?.Name : null;
            row.Script = ConversionType == ConversionType.Script ? Script ?? string.Empty : null;
        }

        /// <summary>
        /// Reads a row back, its type from which of RemotePropertyName and Script it holds.
        /// </summary>
        public static PropertyConversion FromRow(DAL.PropertyConversion row)
        {
            return new PropertyConversion(row.ConversionID, row.CompanyUID, new SlabtributeDefinition(row.LocalPropertyName))
            {
                RemoteDefinition = row.RemotePropertyName == null ? null : new SlabtributeDefinition(row.RemotePropertyName),
                Script = row.Script,
                ConversionType = row.Script != null ? ConversionType.Script : row.RemotePropertyName != null ? ConversionType.Slabtribute : ConversionType.Default
            };
        }
    }
}
