/*
 * Keeps a list of saved connections and tracks which one is in use, persisting both through
 * application settings. The constructor loads the list from an XML string setting, then picks the
 * current connection by matching a stored name and falling back to the first entry. AddConnection
 * and RemoveConnection change only the in-memory list and keep LocalConnection in step with it.
 * Nothing is written back until Save serializes the list to the XML setting, stores the current
 * connection's name and saves the settings.
 */
using SlabImporter.Properties;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace SlabImporter.Models
{
    public class LocalUserSettings
    {
        private List<ConnectionString>? localConnections;

        public LocalUserSettings()
        {
            // The list must be loaded before the last-used connection can be looked up in it.
            RestoreLocalConnections();
            RestoreLastLocalConnection();
        }

        public ReadOnlyCollection<ConnectionString> LocalConnections
        {
            get
            {
                if (localConnections == null)
                {
                    RestoreLocalConnections();
                }

                // Callers get a read-only wrapper, so they cannot add or remove items directly.
                // Changes must go through AddConnection and RemoveConnection, which keep
                // LocalConnection consistent.
                return new ReadOnlyCollection<ConnectionString>(localConnections!);
            }
        }

        /// <summary>
        /// The added connection becomes the one in use.
        /// </summary>
        public void AddConnection(ConnectionString connection)
        {
            localConnections.Add(connection);
            LocalConnection = connection;
        }

        /// <summary>
        /// Removing the connection in use falls back to the first one left, or none.
        /// </summary>
        public void RemoveConnection(ConnectionString connection)
        {
            localConnections.Remove(connection);
            if (LocalConnection == connection)
            {
                LocalConnection = localConnections.FirstOrDefault();
            }
        }

        public void Save()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<ConnectionString>));

                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.Serialize(stream, localConnections!.ToList());
                    // Rewinds the stream after writing; without this, ReadToEnd would start at the
                    // end and return an empty string.
                    stream.Position = 0;

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        Settings.Default.LocalConnections = reader.ReadToEnd();
                    }
                }
            }
                
            catch
            {
            }

            // With no connection in use, the previously stored name is left unchanged.
            if (LocalConnection != null)
            {
                Settings.Default.LastLocalConnection = LocalConnection.ConnectionName;
            }

            Settings.Default.Save();
        }

        private void RestoreLocalConnections()
        {
            // Starts from an empty list, so an empty setting or XML that throws while
            // deserializing leaves no connections.
            localConnections = new List<ConnectionString>();

            string localConnectionsXml = Settings.Default.LocalConnections;
            if (!String.IsNullOrEmpty(localConnectionsXml))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<ConnectionString>));

                using (StringReader textReader = new StringReader(localConnectionsXml))
                {
                    try
                    {
                        localConnections = (List<ConnectionString>?)serializer.Deserialize(textReader);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public ConnectionString? LocalConnection {get; set; }

        private void RestoreLastLocalConnection()
        {
            string lastConnectionName = Settings.Default.LastLocalConnection;

            int index = -1;
            // The first exact name match wins. For example, with stored name "B" and list [A, B]
            // the index is 1. An unknown name falls back to A, and an empty list leaves
            // LocalConnection null.
            for (int i = 0; i < localConnections!.Count; i++)
            {
                if (localConnections[i].ConnectionName == lastConnectionName)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                LocalConnection = localConnections[index];
            }
            else if (localConnections.Count > 0)
            {
                LocalConnection = localConnections[0];
            }
        }
    }
}
