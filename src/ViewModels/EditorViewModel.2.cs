namespace SlabImporter.ViewModels
{
    #region Using Directives

    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;

    using SlabImporter.Models;

    #endregion

    public class EditorViewModel : INotifyPropertyChanged
    {
        private PropertyConversion propertyConversion;
        private List<Slabtribute> properties;
        private Slabtribute slabtribute;
        private object before;
        private object after;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public EditorViewModel(PropertyConversion propertyConversion, Slabtribute slabtribute, List<Slabtribute> properties)
        {
            this.propertyConversion = propertyConversion;
            this.properties = properties;
            this.slabtribute = slabtribute;
            // Before captures the slab attribute's value once at construction, and After stays
            // unset until RunScript is called.
            this.Before = slabtribute.Value;
        }

        public PropertyConversion PropertyConversion { get { return this.propertyConversion; } }

        public bool CanRun { get { return true; } }

        public void RunScript()
        {
            object value;
            var success = this.propertyConversion.RunScript(this.slabtribute, this.properties, out value);

            if (!success)
            {
                // A failed script shows an empty After value rather than keeping the result of an
                // earlier run.
                this.After = "";
                return;
            }

            this.After = value;
        }

        public string BeforeText
        {
            get { return "Before: " + (this.before == null ? "" : this.before.ToString()); }
        }

        public string AfterText
        {
            get { return "After: " + (this.after == null ? "" : this.after.ToString()); }
        }

        public object Before
        {
            get
            {
                return this.before;
            }
            set
            {
                // The comparison is by reference on object, so a boxed value equal to the current
                // one still counts as a change and raises notifications.
                if (this.before != value)
                {
                    this.before = value;
                    this.RaisePropertyChanged("Before");
                    // BeforeText is derived from Before, so it is notified together with it to
                    // keep the bound label current.
                    this.RaisePropertyChanged("BeforeText");
                }
            }
        }

        public object After
        {
            get
            {
                return this.after;
            }
            set
            {
                if (this.after != value)
                {
                    this.after = value;
                    this.RaisePropertyChanged("After");
                    // AfterText is derived from After and is notified with it, for the same
                    // reason.
                    this.RaisePropertyChanged("AfterText");
                }
            }
        }
    }
}
