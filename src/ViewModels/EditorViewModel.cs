/*
 * Holds a before/after preview of one property conversion applied to one attribute. Before is
 * taken from the attribute's value at construction. RunScript runs the conversion on that
 * attribute's value with the given attribute list and puts the output in After, or an empty string
 * when the script reports failure. Each change to Before or After also raises the matching
 * display-text property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SlabImporter.Models;
using System.Collections.Generic;

namespace SlabImporter.ViewModels
{
    public class EditorViewModel : INotifyPropertyChanged
    {
        PropertyConversion propertyConversion;
        List<Slabtribute> properties;
        Slabtribute slabtribute;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name, so the setters
        /// announce Before or After without passing it.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public EditorViewModel(PropertyConversion propertyConversion, Slabtribute slabtribute, List<Slabtribute> properties)
        {
            this.propertyConversion = propertyConversion;
            this.properties = properties;
            this.slabtribute = slabtribute;
            Before = slabtribute.Value;
        }
        public PropertyConversion PropertyConversion
        {
            get
            {
                return propertyConversion;
            }
        }

        object before;
        object after;

        public bool CanRun { get { return true; } }
        public void RunScript()
        {
            // Reads slabtribute.Value again rather than Before, so the script sees the attribute's
            // current value.
            if (propertyConversion.RunScript(slabtribute.Value, properties, out var result))
                After = result;
            else
                After = "";
        }

        public string BeforeText
        {
            get
            {
                // A null value shows as an empty text, giving "Before: ".
                return "Before: " + (before == null ? "" : before.ToString());
            }
        }

        public string AfterText
        {
            get
            {
                return "After: " + (after == null ? "" : after.ToString());
            }
        }

        public object Before
        {
            get
            {
                return before;
            }
            set
            {
                // != on object compares references, so a newly boxed value equal to the old one
                // still counts as a change and raises notifications.
                if (before != value)
                {
                    before = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged("BeforeText");
                }
            }
        }

        public object After
        {
            get
            {
                return after;
            }
            set
            {
                if (after != value)
                {
                    after = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged("AfterText");
                }
            }
        }
    }
}
