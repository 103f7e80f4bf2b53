using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace SlabImporter.DAL
{
    [System.ComponentModel.DataAnnotations.Schema.Table("Companies", Schema = "Importer")]
	public partial class Company : global::System.ComponentModel.INotifyPropertyChanging, global::System.ComponentModel.INotifyPropertyChanged
	{
		private static global::System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new global::System.ComponentModel.PropertyChangingEventArgs(String.Empty);
		
		private System.Guid _CompanyID;
		
		private string _CompanyName;
		
		private string _BrandIDs;
		#region Extensibility Method Definitions
		partial void OnCreated();
		partial void OnCompanyIDChanging(System.Guid value);
		partial void OnCompanyIDChanged();
		partial void OnCompanyNameChanging(string value);
		partial void OnCompanyNameChanged();
		partial void OnBrandIDsChanging(string value);
		partial void OnBrandIDsChanged();
		#endregion

		public Company()
		{
			this.OnCreated();
		}

        [Key]
		[Column("CompanyID")]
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
					this.OnCompanyIDChanging(value);
					this.SendPropertyChanging();
					this._CompanyID = value;
					this.SendPropertyChanged("CompanyID");
					this.OnCompanyIDChanged();
				}
			}
		}
		
        [Required]
		[Column("CompanyName")]
        [StringLength(50)]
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
					this.OnCompanyNameChanging(value);
					this.SendPropertyChanging();
					this._CompanyName = value;
					this.SendPropertyChanged("CompanyName");
					this.OnCompanyNameChanged();
				}
			}
		}
		
        [Required]
		[Column("BrandIDs")]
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
					this.OnBrandIDsChanging(value);
					this.SendPropertyChanging();
					this._BrandIDs = value;
					this.SendPropertyChanged("BrandIDs");
					this.OnBrandIDsChanged();
				}
			}
		}

		public event global::System.ComponentModel.PropertyChangingEventHandler PropertyChanging;
		
		public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}

    [System.ComponentModel.DataAnnotations.Schema.Table("PropertyConversion", Schema = "Importer")]
	public partial class PropertyConversion : global::System.ComponentModel.INotifyPropertyChanging, global::System.ComponentModel.INotifyPropertyChanged
	{
		private static global::System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new global::System.ComponentModel.PropertyChangingEventArgs(String.Empty);
		
		private System.Guid _CompanyUID;
		
		private string _LocalPropertyName;
		
		private string _RemotePropertyName;
		
		private string _Script;
		
		private System.Guid _ConversionID;
		#region Extensibility Method Definitions
		partial void OnCreated();
		partial void OnCompanyUIDChanging(System.Guid value);
		partial void OnCompanyUIDChanged();
		partial void OnLocalPropertyNameChanging(string value);
		partial void OnLocalPropertyNameChanged();
		partial void OnRemotePropertyNameChanging(string value);
		partial void OnRemotePropertyNameChanged();
		partial void OnScriptChanging(string value);
		partial void OnScriptChanged();
		partial void OnConversionIDChanging(System.Guid value);
		partial void OnConversionIDChanged();
		#endregion

		public PropertyConversion()
		{
			this.OnCreated();
		}

		[Column("CompanyUID")]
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
					this.OnCompanyUIDChanging(value);
					this.SendPropertyChanging();
					this._CompanyUID = value;
					this.SendPropertyChanged("CompanyUID");
					this.OnCompanyUIDChanged();
				}
			}
		}
		
        [Required]
		[Column("LocalPropertyName")]
        [StringLength(64)]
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
					this.OnLocalPropertyNameChanging(value);
					this.SendPropertyChanging();
					this._LocalPropertyName = value;
					this.SendPropertyChanged("LocalPropertyName");
					this.OnLocalPropertyNameChanged();
				}
			}
		}
		
		[Column("RemotePropertyName")]
        [StringLength(64)]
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
					this.OnRemotePropertyNameChanging(value);
					this.SendPropertyChanging();
					this._RemotePropertyName = value;
					this.SendPropertyChanged("RemotePropertyName");
					this.OnRemotePropertyNameChanged();
				}
			}
		}
		
		[Column("Script")]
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
					this.OnScriptChanging(value);
					this.SendPropertyChanging();
					this._Script = value;
					this.SendPropertyChanged("Script");
					this.OnScriptChanged();
				}
			}
		}
		
        [Key]
		[Column("ConversionID")]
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
					this.OnConversionIDChanging(value);
					this.SendPropertyChanging();
					this._ConversionID = value;
					this.SendPropertyChanged("ConversionID");
					this.OnConversionIDChanged();
				}
			}
		}

		public event global::System.ComponentModel.PropertyChangingEventHandler PropertyChanging;
		
		public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
