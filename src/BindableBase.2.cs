using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SlabImporter {
    /// <summary>
    /// Base for view models: raises PropertyChanged with the caller's member name so bindings
    /// refresh without hand-written name strings.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") {
            var handler = PropertyChanged;

            if(handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null) {
            // Uses object.Equals, so an unchanged value raises no event and the caller learns
            // nothing changed from the false result.
            if(Equals(storage, value)) {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
