/*
 * Base for bindable objects: it raises PropertyChanged, named after the caller by default, only
 * when a stored value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SlabImporter
{
	public abstract class BindableBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
		{
			// Copying to a local means an unsubscribe between the check and the call cannot leave
			// a null delegate.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
		{
			// Object.Equals handles nulls, so setting null over null raises no event and returns
			// false.
			if (Object.Equals(storage, value)) return false;
			storage = value;
			this.OnPropertyChanged(propertyName);
			return true;
		}
	}
}
