using System;
using System.Data.SqlClient;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SlabImporter.Models
{
    /// <summary>
    /// Database and FTP settings bound to the UI. Passwords are held as plain text in memory and
    /// are serialized only through the Secure* properties, which use Windows DPAPI for the current
    /// user.
    /// </summary>
    public class ConnectionString : BindableBase
    {
        private string instanceName;
        private string dataSource;
        private string username;
        private string password;
        private string securePassword;
        private bool rememberPassword;
        private string dataDirectory;
        private string serverName;
        private string ftpPassword;
        private string secureFTPPassword;
        private string ftpUsername;
        private string database;

        public string InstanceName
        {
            get { return instanceName; }
            // Valid and ConnectionValid are derived from this value, so bindings are told to
            // refresh when it changes.
            set { if (SetProperty(ref instanceName, value, "InstanceName")) { OnPropertyChanged("Valid"); OnPropertyChanged("ConnectionValid"); } }
        }

        public string DataSource
        {
            get { return dataSource; }
            set
            {
                // The data source is split at the backslash. "srv\SQLEXPRESS" gives server srv and
                // instance SQLEXPRESS, no backslash gives an empty instance, and more than one
                // backslash clears both.
                if (SetProperty(ref dataSource, value, "DataSource"))
                {
                    if (dataSource == null)
                        return;
                    String[] strings = dataSource.Split('\\');
                    
                    if (strings.Length == 1)
                    {
                        ServerName = strings[0];
                        InstanceName = String.Empty;
                    }
                    else if (strings.Length == 2)
                    {
                        ServerName = strings[0];
                        InstanceName = strings[1];
                    }
                    else
                    {
                        ServerName = String.Empty;
                        InstanceName = String.Empty;
                    }
                    OnPropertyChanged("Valid");
                    OnPropertyChanged("ConnectionValid");
                }
            }
        }
        public string Username
        {
            get { return username; }
            set { if (SetProperty(ref username, value, "Username")) OnPropertyChanged("Valid"); }
        }
        
        /// <summary>
        /// Not serialized; SecurePassword carries the stored form.
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            get 
            {
                // Decrypted on first read, and only when the password is remembered. The result is
                // then cached in the field.
                if(password == null && RememberPassword)
                {
                    if (!string.IsNullOrEmpty(securePassword))
                    {
                        var bytes = Convert.FromBase64String(securePassword);
                        var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };
                        // The entropy and scope must match those used in SecurePassword, or
                        // decryption fails. Only the same Windows user can decrypt it.
                        var unprotected = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
                        // Unicode (UTF-16) matches the encoding used when protecting.
                        password = Encoding.Unicode.GetString(unprotected);
                    }
                    else
                    {
                        password = string.Empty;
                    }
                }
                return password;
            }
            set { if (SetProperty(ref password, value, "Password")) OnPropertyChanged("Valid"); }
        }

        /// <summary>
        /// Serialized form of Password. It is empty when there is no password or it is not
        /// remembered, so a password that should not be remembered is never written out.
        /// </summary>
        public string SecurePassword
        {
            get
            {
                if (string.IsNullOrEmpty(Password) || !RememberPassword)
                    return string.Empty;

                var encoded = Encoding.Unicode.GetBytes(Password);
                var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };
                var protected_pass = ProtectedData.Protect(encoded, entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protected_pass);
            }
            // Only stores the encrypted text; Password decodes it when first read.
            set { securePassword = value; }
        }

        public bool RememberPassword
        {
            get { return rememberPassword; }
            set { SetProperty(ref rememberPassword, value, "RememberPassword"); }
        }

        public string DataDirectory
        {
            get { return dataDirectory; }
            set { if (SetProperty(ref dataDirectory, value, "DataDirectory")) { OnPropertyChanged("Valid"); OnPropertyChanged("IsFTPDataDirectory"); } }
        }

        public string ServerName
        {
            get { return serverName; }
            set { if (SetProperty(ref serverName, value, "ServerName")) { OnPropertyChanged("Valid"); OnPropertyChanged("ConnectionValid"); } }
        }

        [XmlIgnore]
        public string FTPPassword
        {
            get
            {
                // Unlike Password, the FTP password is decrypted whether or not RememberPassword
                // is set.
                if (ftpPassword == null)
                {
                    if (!string.IsNullOrEmpty(secureFTPPassword))
                    {
                        var bytes = Convert.FromBase64String(secureFTPPassword);
                        var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };
                        var unprotected = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
                        ftpPassword = Encoding.Unicode.GetString(unprotected);
                    }
                    else
                    {
                        ftpPassword = string.Empty;
                    }
                }
                return ftpPassword;
            }
            set { if (SetProperty(ref ftpPassword, value, "FTPPassword")) { OnPropertyChanged("Valid"); OnPropertyChanged("ConnectionValid"); } }
        }

        /// <summary>
        /// Written whenever an FTP password is set, independent of RememberPassword.
        /// </summary>
        public string SecureFTPPassword
        {
            get
            {
                if (string.IsNullOrEmpty(FTPPassword))
                    return string.Empty;

                var encoded = Encoding.Unicode.GetBytes(FTPPassword);
                var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };
                var protected_pass = ProtectedData.Protect(encoded, entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protected_pass);
            }
            set { secureFTPPassword = value; }
        }

        public string FTPUsername
        {
            get { return ftpUsername; }
            set { if (SetProperty(ref ftpUsername, value, "FTPUsername")) { OnPropertyChanged("Valid"); OnPropertyChanged("ConnectionValid"); } }
        }

        public string Database
        {
            get { return database; }
            set { if (SetProperty(ref database, value, "Database")) OnPropertyChanged("Valid"); }
        }

        /// <summary>
        /// Requires both a server and an instance name, so a server with no instance cannot be
        /// tested here.
        /// </summary>
        public bool CanTestConnection
        {
            get { return !string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(instanceName); }
        }

		public bool IsFTPDataDirectory
		{
			get { return !string.IsNullOrEmpty(dataDirectory) && dataDirectory.StartsWith("ftp:"); }
		}

        public bool Valid
        {
            get { return Validate(); }
        }

        /// <summary>
        /// Reads the fields directly, so a remembered password that has not yet been decrypted
        /// through Password counts as missing.
        /// </summary>
        private bool Validate()
        {   
            // if there is a username, then a password is required
            if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                return false;

            if (string.IsNullOrEmpty(database))
                return false;

            if (string.IsNullOrEmpty(serverName))
                return false;
            
            if (string.IsNullOrEmpty(dataDirectory))
                return false;

            return true;
        }

        public string SQLConnectionString
        {
            get
            {
                var connection = new SqlConnectionStringBuilder();
                if (!string.IsNullOrEmpty(instanceName))
                    connection.DataSource = serverName + "\\" + instanceName;
                else
                    connection.DataSource = serverName;

                connection.InitialCatalog = string.IsNullOrEmpty(database) ? string.Empty : database;

                if (!string.IsNullOrEmpty(username))
                    connection.UserID = username;

                // Reading Password here may decrypt the stored password.
                if (!string.IsNullOrEmpty(Password))
                    connection.Password = Password;

                // Windows authentication is used only when no username is set; otherwise a SQL
                // login with the password is used.
                connection.IntegratedSecurity = string.IsNullOrEmpty(username);

                return connection.ConnectionString;
            }
        }

		public string Source
		{
			get { return database + "\\" + instanceName; }
		}

		public bool IsRemoteSource
		{
			get { return string.IsNullOrEmpty(Username); }
		}

        /// <summary>
        /// RememberPassword is not copied, so the clone holds only plain passwords. Setting
        /// DataSource resets ServerName and InstanceName, which are then set again from this
        /// instance because they come later in the initializer.
        /// </summary>
        public ConnectionString Clone()
        {
            return new ConnectionString
                       {
                           Database = database,
                           DataDirectory = DataDirectory,
                           DataSource = DataSource,
                           FTPPassword = FTPPassword,
                           FTPUsername = FTPUsername,
                           ServerName = ServerName,
                           Username = username,
                           InstanceName = InstanceName,
                           Password = Password
                       };
        }
    }

}
