/*
 * Wraps one PropertyConversion for a row of the custom conversions grid. The setters write
 * straight into the conversion object, so edits live in the shared model that the view model
 * saves. Output shows the result of the last RunScript.
 */
using SlabImporter.Models;

namespace SlabImporter.ViewModels
{
    /// <summary>
    /// One row of the custom conversions list: a company's conversion for one local definition and
    /// the slabtributes it may be taken from.
    /// </summary>
    public class PropertyConversionViewModel : BindableBase
    {
        object output;

        public PropertyConversionViewModel(PropertyConversion conversion, List<Slabtribute> validConversions)
        {
            Conversion = conversion;
            ValidConversions = validConversions;
        }

        public PropertyConversion Conversion { get; private set; }

        public List<Slabtribute> ValidConversions { get; private set; }

        public string Name => Conversion.LocalDefinition.Name;

        public ConversionType ConversionType
        {
            get => Conversion.ConversionType;
            set
            {
                Conversion.ConversionType = value;
                OnPropertyChanged();
            }
        }

        public Slabtribute RemoteSlabtribute
        {
            // Looks up the slabtribute whose definition equals the conversion's remote definition,
            // and gives null when none of the valid ones matches.
            get => ValidConversions.FirstOrDefault(slabtribute => slabtribute.Definition == Conversion.RemoteDefinition);
            set
            {
                // Setting null clears the remote definition.
                Conversion.RemoteDefinition = value?.Definition;
                OnPropertyChanged();
            }
        }

        public object Output
        {
            get => output;
            private set => SetProperty(ref output, value);
        }

        public void RunScript(object value)
        {
            // A failed script and a script that returns null both leave Output null.
            Output = Conversion.RunScript(value, ValidConversions, out object result) ? result : null;
        }
    }
}
