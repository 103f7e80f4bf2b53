namespace SlabImporter.DAL {
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	[global::System.Data.Linq.Mapping.TableAttribute(Name="Importer.PropertyConversion")]
	public class PropertyConversion : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private System.Guid _CompanyUID;
		
		private string _LocalPropertyName;
		
		private string _RemotePropertyName;
		
		private string _Script;
		
		private System.Guid _ConversionID;

		public PropertyConversion()
		{
		}
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CompanyUID", DbType="UniqueIdentifier NOT NULL")]
		public System.Guid CompanyUID
		{
			get
			{
				return this._CompanyUID;
			}
			set
			{
				if ((this._CompanyUID != value))
				{
					this.SendPropertyChanging();
					this._CompanyUID = value;
					this.SendPropertyChanged("CompanyUID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LocalPropertyName", DbType="NVarChar(64) NOT NULL", CanBeNull=false)]
		public string LocalPropertyName
		{
			get
			{
				return this._LocalPropertyName;
			}
			set
			{
				if ((this._LocalPropertyName != value))
				{
					this.SendPropertyChanging();
					this._LocalPropertyName = value;
					this.SendPropertyChanged("LocalPropertyName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RemotePropertyName", DbType="NVarChar(64)")]
		public string RemotePropertyName
		{
			get
			{
				return this._RemotePropertyName;
			}
			set
			{
				if ((this._RemotePropertyName != value))
				{
					this.SendPropertyChanging();
					this._RemotePropertyName = value;
					this.SendPropertyChanged("RemotePropertyName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Script", DbType="NVarChar(MAX)")]
		public string Script
		{
			get
			{
				return this._Script;
			}
			set
			{
				if ((this._Script != value))
				{
					this.SendPropertyChanging();
					this._Script = value;
					this.SendPropertyChanged("Script");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ConversionID", DbType="UniqueIdentifier NOT NULL", IsPrimaryKey=true)]
		public System.Guid ConversionID
		{
			get
			{
				return this._ConversionID;
			}
			set
			{
				if ((this._ConversionID != value))
				{
					this.SendPropertyChanging();
					this._ConversionID = value;
					this.SendPropertyChanged("ConversionID");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(string propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}

	[global::System.Data.Linq.Mapping.TableAttribute(Name="Importer.Companies")]
	public class Company : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private System.Guid _CompanyID;
		
		private string _CompanyName;
		
		private string _BrandIDs;

		public Company()
		{
		}
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CompanyID", DbType="UniqueIdentifier NOT NULL", IsPrimaryKey=true)]
		public System.Guid CompanyID
		{
			get
			{
				return this._CompanyID;
			}
			set
			{
				if ((this._CompanyID != value))
				{
					this.SendPropertyChanging();
					this._CompanyID = value;
					this.SendPropertyChanged("CompanyID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CompanyName", DbType="NVarChar(50) NOT NULL", CanBeNull=false)]
		public string CompanyName
		{
			get
			{
				return this._CompanyName;
			}
			set
			{
				if ((this._CompanyName != value))
				{
					this.SendPropertyChanging();
					this._CompanyName = value;
					this.SendPropertyChanged("CompanyName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BrandIDs", DbType="NVarChar(MAX) NOT NULL", CanBeNull=false)]
		public string BrandIDs
		{
			get
			{
				return this._BrandIDs;
			}
			set
			{
				if ((this._BrandIDs != value))
				{
					this.SendPropertyChanging();
					this._BrandIDs = value;
					this.SendPropertyChanged("BrandIDs");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(string propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
