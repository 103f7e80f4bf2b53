/*
 * Backs a connection settings view: it holds one ConnectionString model, lists SQL Server
 * instances found on the network, tests the SQL and FTP settings on demand and, after a successful
 * SQL test, lists the server's user databases. The constructor starts instance enumeration on a
 * background task. TestConnectionCommand runs TestForServer, which sets ConnectionError and
 * CanSelectDatabase and then starts BuildDatabaseList on another task. VisibleInstances and
 * Databases are refilled in place and announced by name. Changes to ServerName or InstanceName on
 * the model re-raise CanTestConnection.
 */
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using SlabImporter.DAL;
using SlabImporter.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SlabImporter.ViewModels
{
    public partial class ConnectionViewModel : BindableBase
    {
        bool loadingInstances;
        bool retrievingDatabases;
        /// <summary>
        /// System database names kept out of Databases; ListDatabases compares them ignoring case,
        /// so "Master" is left out as well.
        /// </summary>
        private readonly string[] DefaultDatabases = { "master", "tempdb", "model", "msdb" };
        /// <summary>
        /// Both lists are refilled in place and exposed by the same reference, so a binding holds
        /// one list object for the view model's whole life.
        /// </summary>
        private readonly List<string> visibleInstances = new List<string>();
        private readonly List<string> databases = new List<string>();
        /// <summary>
        /// Created once in the constructor; its PropertyChanged event is the route by which edits
        /// to the server or instance name reach CanTestConnection.
        /// </summary>
        private readonly ConnectionString connectionString;
        bool canSelectDatabase;

        public List<string> VisibleInstances { get { return visibleInstances; } }

        public bool LoadingInstances
        {
            get
            {
                return loadingInstances;
            }
            set
            {
                // SetProperty returns true only when the value changed, so NotLoadingInstances,
                // which has no field of its own and is always the negation, is announced only
                // then.
                if (SetProperty(ref loadingInstances, value))
                    OnPropertyChanged("NotLoadingInstances");
            }
        }

        public bool NotLoadingInstances { get { return !loadingInstances; } }

        public bool RetrievingDatabases
        {
            get
            {
                return retrievingDatabases;
            }

            set
            {
                SetProperty(ref retrievingDatabases, value);
            }
        }

        public List<string> Databases { get { return databases; } }

        public ConnectionString ConnectionString { get { return connectionString; } }

        public bool CanTestConnection
        {
            get
            {
                // Reads only ServerName; a null or empty server name disables testing whatever the
                // instance name is.
                return !String.IsNullOrEmpty(connectionString.ServerName);
            }
        }

        /// <summary>
        /// Set only by TestForServer: true after the connection opened, false after a SqlException.
        /// </summary>
        public bool CanSelectDatabase
        {
            get
            {
                return canSelectDatabase;
            }
            private set
            {
                SetProperty(ref canSelectDatabase, value);
            }
        }

        string connectionError;
        public string ConnectionError
        {
            get
            {
                return connectionError;
            }
            set
            {
                SetProperty(ref connectionError, value);
            }
        }

        public ICommand TestConnectionCommand { get; private set; }
        public ICommand TestFTPConnectionCommand { get; private set; }

        public ConnectionViewModel()
        {
            // The default instance name is assigned before the handler is attached, so this
            // assignment raises no CanTestConnection notification here.
            connectionString = new ConnectionString() { InstanceName = "SlabsmithSQL"};
            connectionString.PropertyChanged += connectionString_PropertyChanged;
            // Both commands report that they can always execute.
            TestConnectionCommand = new DelegateCommand(TestForServer, p => true);
            TestFTPConnectionCommand = new DelegateCommand(TestFTP, p => true);
            // Enumeration runs on a thread-pool task so construction returns at once;
            // VisibleInstances stays empty until BuildInstanceList announces it.
            Task.Run(() => BuildInstanceList());
        }

        void connectionString_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ServerName" || e.PropertyName == "InstanceName")
                OnPropertyChanged("CanTestConnection");
        }
        

        /// <summary>
        /// Opens and closes a connection purely as a probe. Only SqlException is caught and turned
        /// into ConnectionError; any other exception from assigning the string or opening reaches
        /// the caller. An empty ConnectionError afterwards is the success signal that
        /// CanSelectDatabase copies.
        /// </summary>
        public void TestForServer()
        {
            using (SqlConnection connection = new SqlConnection())
            {
                try
                {
                    connection.ConnectionString = ConnectionString.SQLConnectionString;
                    connection.Open();
                    ConnectionError = string.Empty;
                }
                catch (SqlException ex)
                {
                    ConnectionError = String.Format("Failed to connect to SQL Server Express\n{0}\n{1}", ex.Number, ex.Message);
                }
                // Databases is announced before any rebuild, so the view re-reads the current
                // contents; BuildDatabaseList announces it again when it finishes.
                OnPropertyChanged("Databases");

                CanSelectDatabase = string.IsNullOrEmpty(ConnectionError);
                if (CanSelectDatabase)
                {
                    // The database list is fetched on a background task while the success message
                    // box is shown.
                    Task.Run(() => BuildDatabaseList());
                    MessageBox.Show("Successfully connected to the database", "Notice");
                }
            }
        }

        /// <summary>
        /// Probes the FTP location by listing the directory at DataDirectory with the stored
        /// credentials. Success is reported if the server sent a welcome message or, failing that,
        /// if the listing stream yields at least one byte, so an empty listing counts as failure.
        /// Every exception, including an InvalidCastException when the address does not produce an
        /// FtpWebRequest, is caught and shown as the same failure message.
        /// </summary>
        public void TestFTP()
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ConnectionString.DataDirectory);
                request.Credentials = new NetworkCredential(ConnectionString.FTPUsername, ConnectionString.FTPPassword);
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = true;
                request.Method = WebRequestMethods.Ftp.ListDirectory;

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    if (!String.IsNullOrEmpty(response.WelcomeMessage))
                    {
                        MessageBox.Show("Succesfully connected to the FTP server.", "Notice");
                        return;
                    }

                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    {
                        // ReadByte returns -1 at end of stream, so -1 on the first read means the
                        // listing was empty.
                        if (responseStream.ReadByte() != -1)
                        {
                            MessageBox.Show("Succesfully connected to the FTP server.", "Notice");
                            return;
                        }
                        else
                        {
                            MessageBox.Show("Failed to connect to the FTP server.", "Notice");
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to connect to the FTP server.", "Notice");
            }
        }

        /// <summary>
        /// Fills Databases with the server's databases, the system ones left out.
        /// </summary>
        private void BuildDatabaseList()
        {
            RetrievingDatabases = true;
            // Cleared before querying, so a failed query leaves Databases empty rather than stale.
            databases.Clear();
            try
            {
                databases.AddRange(ListDatabases(ConnectionString.SQLConnectionString, DefaultDatabases));
            }
            catch (SqlException ex)
            {
                // A failed query is reported only through ConnectionError; CanSelectDatabase is
                // not changed here.
                ConnectionError = String.Format("Failed to list the databases\n{0}\n{1}", ex.Number, ex.Message);
            }
            RetrievingDatabases = false;
            OnPropertyChanged("Databases");
        }

        /// <summary>
        /// Returns database names in the order of the server's ORDER BY name, skipping any name
        /// found in excluded by case-insensitive ordinal comparison. Example: with
        /// DefaultDatabases, a server holding master, Sales and tempdb yields just Sales. Failures
        /// to connect or query are thrown to the caller.
        /// </summary>
        public static List<string> ListDatabases(string sqlConnectionString, IEnumerable<string> excluded)
        {
            var names = new List<string>();
            using (SqlConnection connection = new SqlConnection(sqlConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("SELECT name FROM sys.databases ORDER BY name", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!excluded.Contains(reader.GetString(0), StringComparer.OrdinalIgnoreCase))
                            names.Add(reader.GetString(0));
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Asks SqlDataSourceEnumerator for visible servers and formats each row as the server name
        /// alone for a default instance or server\instance for a named one; for example, HOST with
        /// SQLEXPRESS gives HOST\SQLEXPRESS.
        /// </summary>
        private void BuildInstanceList()
        {
            // Cleared before LoadingInstances is raised, so each rebuild starts from an empty
            // list.
            visibleInstances.Clear();

            LoadingInstances = true;
            try
            {
                DataTable instanceTable = SqlDataSourceEnumerator.Instance.GetDataSources();
                foreach (DataRow row in instanceTable.Rows)
                {
                    string serverName = row["ServerName"].ToString();
                    string name = row["InstanceName"].ToString();
                    if (String.IsNullOrEmpty(name))
                        visibleInstances.Add(serverName);
                    else
                        visibleInstances.Add(serverName + @"\" + name);
                }
            }
            finally
            {
                // The list is filled in place rather than replaced, so bindings re-read it only
                // because of this explicit notification, also when the enumeration throws.
                OnPropertyChanged("VisibleInstances");
                LoadingInstances = false;
            }
        }
    }
}
