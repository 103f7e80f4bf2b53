/*
 * Holds the settings for one SQL Server connection plus a data directory and FTP credentials,
 * raising change notifications so bound views refresh. Setting DataSource splits it into
 * ServerName and InstanceName, and each setter also re-raises Valid or ConnectionValid. Clear
 * passwords are excluded from XML; SecurePassword and SecureFTPPassword carry the DPAPI-protected
 * Base64 form for the current Windows user, and the clear getters decrypt it lazily on first read.
 * SQLConnectionString assembles the final connection text from these fields.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;

namespace SlabImporter.Models;

public class ConnectionString : BindableBase
{
    private string connectionName;

    public string ConnectionName
    {
        get => connectionName;
        // SetProperty's boolean result gates every follow-up notification in the setters below.
        set => SetProperty(ref connectionName, value, "ConnectionName");
    }

    private string instanceName;
    private string dataSource;

    public string InstanceName
    {
        get => instanceName;
        set
        {
            if (SetProperty(ref instanceName, value, "InstanceName"))
            {
                OnPropertyChanged("Valid");
                OnPropertyChanged("ConnectionValid");
            }
        }
    }

    public string DataSource
    {
        get => dataSource;
        set
        {
            if (SetProperty(ref dataSource, value, "DataSource"))
            {
                // A null source returns early, leaving ServerName and InstanceName as they were
                // and skipping the Valid notifications.
                if (dataSource == null)
                {
                    return;
                }

                // "srv" gives server "srv" and an empty instance; "srv\SQL" gives "srv" and "SQL";
                // "a\b\c" clears both.
                var parts = dataSource.Split('\\');
                if (parts.Length == 1)
                {
                    ServerName = parts[0];
                    InstanceName = string.Empty;
                }
                else if (parts.Length == 2)
                {
                    ServerName = parts[0];
                    InstanceName = parts[1];
                }
                else
                {
                    ServerName = string.Empty;
                    InstanceName = string.Empty;
                }


                // Raised again here even though the ServerName and InstanceName setters may
                // already have raised them.
                OnPropertyChanged("Valid");
                OnPropertyChanged("ConnectionValid");
            }
        }
    }

    private string username;
    private string password;
    private string securePassword;

    public string Username
    {
        get => username;
        set
        {
            if (SetProperty(ref username, value, "Username"))
            {
                OnPropertyChanged("Valid");
            }
        }
    }

    [XmlIgnore]
    public string Password
    {
        get
        {
            // Decryption happens only while the clear field is null; once it holds a value, even
            // an empty one, the stored form is not read again. With RememberPassword off, the
            // getter returns null.
            if (password == null)
            {
                if (RememberPassword)
                {
                    if (!string.IsNullOrEmpty(securePassword))
                    {
                        // A malformed Base64 string or data protected under a different Windows
                        // user makes these calls throw.
                        var encryptedData = Convert.FromBase64String(securePassword);
                        var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };

                        var clearText = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
                        // UTF-16 decoding matches the encoding SecurePassword uses before
                        // protecting.
                        password = System.Text.Encoding.Unicode.GetString(clearText);
                    }
                    else
                    {
                        password = string.Empty;
                    }
                }
            }

            return password;
        }
        set
        {
            if (SetProperty(ref password, value, "Password"))
            {
                OnPropertyChanged("Valid");
            }
        }
    }

    public string SecurePassword
    {
        get
        {
            // Nothing is emitted unless the password is remembered, so an unremembered password is
            // never written out in protected form.
            if (string.IsNullOrEmpty(Password) || !RememberPassword)
            {
                return string.Empty;
            }

            var text = System.Text.Encoding.Unicode.GetBytes(Password);
            var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };

            var encryptedPassword = ProtectedData.Protect(text, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedPassword);
        }

        // Only the stored form is updated; it takes effect on the next Password read, and only if
        // the clear field is still null.
        set => securePassword = value;
    }

    private bool rememberPassword;
    private string dataDirectory;
    private string serverName;
    private string ftpPassword;
    private string secureFTPPassword;

    public bool RememberPassword
    {
        get => rememberPassword;
        set => SetProperty(ref rememberPassword, value, "RememberPassword");
    }

    [XmlIgnore]
    public string FTPPassword
    {
        get
        {
            // Unlike Password, this decrypts regardless of RememberPassword, and SecureFTPPassword
            // emits the protected form whenever it is non-empty.
            if (ftpPassword == null)
            {
                if (!string.IsNullOrEmpty(secureFTPPassword))
                {
                    var encryptedData = Convert.FromBase64String(secureFTPPassword);
                    var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };

                    var clearText = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
                    ftpPassword = System.Text.Encoding.Unicode.GetString(clearText);
                }
                else
                {
                    ftpPassword = string.Empty;
                }
            }

            return ftpPassword;
        }
        set
        {
            if (SetProperty(ref ftpPassword, value, "FTPPassword"))
            {
                OnPropertyChanged("Valid");
                OnPropertyChanged("ConnectionValid");
            }
        }
    }

    public string SecureFTPPassword
    {
        get
        {
            if (string.IsNullOrEmpty(FTPPassword))
            {
                return string.Empty;
            }

            var text = System.Text.Encoding.Unicode.GetBytes(FTPPassword);
            var entropy = new byte[] { 0, 0, 0, 0, 0, 0 };

            var encryptedPassword = ProtectedData.Protect(text, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedPassword);
        }

        set => secureFTPPassword = value;
    }

    public string DataDirectory
    {
        get => dataDirectory;
        set
        {
            if (SetProperty(ref dataDirectory, value, "DataDirectory"))
            {
                OnPropertyChanged("Valid");
                OnPropertyChanged("IsFTPDataDirectory");
            }
        }
    }

    public string ServerName
    {
        get => serverName;
        set
        {
            if (SetProperty(ref serverName, value, "ServerName"))
            {
                OnPropertyChanged("Valid");
                OnPropertyChanged("ConnectionValid");
            }
        }
    }

    private string ftpUsername;

    public string FTPUsername
    {
        get => ftpUsername;
        set
        {
            if (SetProperty(ref ftpUsername, value, "FTPUsername"))
            {
                OnPropertyChanged("Valid");
                OnPropertyChanged("ConnectionValid");
            }
        }
    }

    private string database;

    public string Database
    {
        get => database;
        set
        {
            if (SetProperty(ref database, value, "Database"))
            {
                OnPropertyChanged("Valid");
            }
        }
    }

    /// <summary>
    /// Both parts are required, so a source like "srv" with no instance cannot be tested.
    /// </summary>
    public bool CanTestConnection => !string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(instanceName);

    public bool IsFTPDataDirectory => !string.IsNullOrEmpty(dataDirectory) && dataDirectory.StartsWith("ftp:");

    public bool Valid => Validate();

    private bool Validate()
    {
        // If the password is empty, make sure integrated isn't set
        if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
        {
            return false;
        }

        // Make sure they have a database selected
        if (string.IsNullOrEmpty(database))
        {
            return false;
        }

        // Make sure they have a server name
        if (string.IsNullOrEmpty(serverName))
        {
            return false;
        }

        // Make sure they have a local data directory
        if (string.IsNullOrEmpty(dataDirectory))
        {
            return false;
        }

        return true;
    }

    public string SQLConnectionString
    {
        get
        {
            // For example, server "srv", instance "SQL", database "Slabs" and no username give a
            // data source of "srv\SQL", catalog "Slabs" and integrated security.
            var builder = new SqlConnectionStringBuilder();
            if (!string.IsNullOrEmpty(instanceName))
            {
                builder.DataSource = serverName + @"\" + instanceName;
            }
            else
            {
                builder.DataSource = serverName;
            }

            builder.InitialCatalog = string.IsNullOrEmpty(database) ? string.Empty : database;

            if (!string.IsNullOrEmpty(username))
            {
                builder.UserID = username;
            }

            // Reading Password here may trigger decryption of the stored protected password.
            if (!string.IsNullOrEmpty(Password))
            {
                builder.Password = Password;
            }

            // An empty username selects Windows authentication; otherwise the UserID and Password
            // set above are used as an SQL login.
            builder.IntegratedSecurity = string.IsNullOrEmpty(username);
            builder.TrustServerCertificate = true;

            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// The backslash is always added, so an empty instance yields "srv\".
    /// </summary>
    public string Source => serverName + @"\" + instanceName;

    public bool IsRemoteSource => string.IsNullOrEmpty(Username);

    public ConnectionString Clone()
    {
        // Initializers run in the listed order: DataSource's setter parses server and instance,
        // then the explicit ServerName and InstanceName assignments overwrite that result.
        // RememberPassword is set before Password, and Password is copied through its getter, so
        // the copy gets the decrypted text and can re-protect it through its own SecurePassword.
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
            RememberPassword = RememberPassword,
            Password = Password
        };
    }
}
