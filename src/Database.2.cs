using Microsoft.ClearScript;
using Microsoft.ClearScript.Windows;
using SlabImporter.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SlabImporter {
    /// <summary>
    /// Each query opens and disposes its own connection; values read from the database are cached
    /// in fields on first use and never refreshed.
    /// </summary>
    public class Database {
        /// <summary>
        /// A boxed object used only as a lock target; any reference type works for lock.
        /// </summary>
        private object inventoryIDLock = 1;
        /// <summary>
        /// -1 marks "not read yet"; GetDBVersion also returns -1 on failure, so a failed read is
        /// retried on the next access.
        /// </summary>
        private int dbVersion = -1;
        bool? incrementInventoryIDDisabled;
        private string defaultSlabStatus;
        List<SlabtributeDefinition> definitions = null;

        public Database(string connectionString) {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Read once from a database extended property and cached; any stored value other than the
        /// exact string "True" counts as false.
        /// </summary>
        public bool IncrementInventoryIDDisabled {
            get {
                if(incrementInventoryIDDisabled == null) {
                    using(SqlConnection conn = new SqlConnection(ConnectionString)) {
                        conn.Open();
                        using(SqlCommand command = conn.CreateCommand()) {
                            command.CommandText = "select value from fn_listextendedproperty('IncrementInventoryIDDisabled', NULL, NULL, NULL, NULL, NULL, NULL)";
                            // A missing property gives null from ExecuteScalar, which compares
                            // unequal to "True" and caches false; a SqlException here propagates
                            // to the caller.
                            incrementInventoryIDDisabled = (string)command.ExecuteScalar() == "True";
                        }
                    }
                }

                // The null check only matters if the query never assigned; after a successful read
                // the cached value decides.
                return incrementInventoryIDDisabled == null || incrementInventoryIDDisabled.Value;
            }
        }

        /// <summary>
        /// The state with Ordinal -1 for Slab targets is the default; if no row matches, null is
        /// returned and the query runs again on every access.
        /// </summary>
        public string DefaultSlabStatus {
            get {
                if(defaultSlabStatus == null) {
                    using(SqlConnection conn = new SqlConnection(ConnectionString)) {
                        conn.Open();
                        using(SqlCommand command = conn.CreateCommand()) {
                            command.CommandText = "SELECT State FROM [dbo].[States] WHERE Target='Slab' AND Ordinal=-1";
                            defaultSlabStatus = (string)command.ExecuteScalar();
                        }
                    }
                }

                return defaultSlabStatus;
            }
        }

        /// <summary>
        /// Returns the next inventory number from the stored procedure, or -1 when the call fails
        /// or its output does not parse as a whole number.
        /// </summary>
        public long GetAndAdvanceInventoryID() {
            try {
                // Grab a lock just in case the same Gallevan instance tries to do this more than once
                // simultaneously. This probably won't really ever happen, but better safe than sorry.
                lock(inventoryIDLock) {
                    // Open a "regular" connection using SqlCommand to get a new inventoryID:
                    using(SqlConnection conn = new SqlConnection(ConnectionString)) {
                        conn.Open();
                        using(SqlCommand command = conn.CreateCommand()) {
                            command.CommandText = "[dbo].[CreateInventoryID]";
                            command.CommandType = CommandType.StoredProcedure;
                            // The procedure hands the ID back as nvarchar(32) output, so it is
                            // parsed rather than cast; a value too large for long fails TryParse
                            // and yields -1.
                            SqlParameter returnParameter = new SqlParameter("@newInventoryID", SqlDbType.NVarChar, 32);
                            returnParameter.Direction = ParameterDirection.Output;
                            command.Parameters.Add(returnParameter);
                            command.ExecuteNonQuery();

                            if(Int64.TryParse(command.Parameters["@newInventoryID"].Value.ToString(), out long newInventoryID)) {
                                return newInventoryID;
                            }
                        }
                    }
                }
            } catch(Exception) { }

            return -1;
        }

        public string ConnectionString { get; private set; }

        public int DBVersion {
            get {
                if(dbVersion == -1) {
                    dbVersion = GetDBVersion();
                }

                return dbVersion;
            }
        }

        /// <summary>
        /// Schema version 50 has no Hierarchy or Computed columns, so every definition is marked
        /// not computed.
        /// </summary>
        void RestoreVersion50Slabtributes() {
            definitions = new List<SlabtributeDefinition>();

            try {
                using(SqlConnection conn = new SqlConnection(this.ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.Connection = conn;
                        command.CommandText = @"SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom] FROM [dbo].[SlabtributeDefinitions]";
                        using(SqlDataReader reader = command.ExecuteReader()) {
                            while(reader.Read()) {
                                Guid uid = reader.GetGuid(0);
                                string name = reader.GetString(1).Trim();
                                string type = reader.GetString(2).Trim();
                                bool Internal = reader.GetBoolean(3);
                                bool readOnly = reader.GetBoolean(4);
                                bool custom = reader.GetBoolean(5);

                                definitions.Add(new SlabtributeDefinition(uid, name, GetSlabtributeType(type), Internal, readOnly, custom, false));
                            }
                        }
                    }
                }
            } catch(SqlException) { }
        }

        /// <summary>
        /// From version 51 a non-empty Hierarchy replaces the row with one Choice definition per
        /// tab-separated name; those definitions carry no DefinitionID.
        /// </summary>
        void RestoreVersion51Slabtributes() {
            definitions = new List<SlabtributeDefinition>();

            try {
                using(SqlConnection conn = new SqlConnection(this.ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.Connection = conn;
                        command.CommandText = @"SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom], [Hierarchy] FROM [dbo].[SlabtributeDefinitions]";
                        using(SqlDataReader reader = command.ExecuteReader()) {
                            while(reader.Read()) {
                                Guid uid = reader.GetGuid(0);
                                string name = reader.GetString(1).Trim();
                                string type = reader.GetString(2).Trim();
                                bool Internal = reader.GetBoolean(3);
                                bool readOnly = reader.GetBoolean(4);
                                bool custom = reader.GetBoolean(5);
                                string hierarchy = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);

                                if(!string.IsNullOrEmpty(hierarchy)) {
                                    // Example: Hierarchy "Group\tColor" adds two Choice
                                    // definitions, "Group" and "Color"; empty segments between
                                    // doubled tabs are kept as empty names.
                                    foreach(string name2 in hierarchy.Split('\t')) {
                                        definitions.Add(new SlabtributeDefinition(name2, SlabtributeDefinition.SlabtributeType.Choice, Internal, readOnly, custom, false));
                                    }
                                } else {
                                    definitions.Add(new SlabtributeDefinition(uid, name, GetSlabtributeType(type), Internal, readOnly, custom, false));
                                }
                            }
                        }
                    }
                }
            } catch(SqlException) { }
        }

        /// <summary>
        /// Version 54 adds Computed: any non-null, non-empty text counts as computed, and the flag
        /// applies to every hierarchy entry from the row.
        /// </summary>
        void RestoreVersion54Slabtributes() {
            definitions = new List<SlabtributeDefinition>();

            try {
                using(SqlConnection conn = new SqlConnection(this.ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.Connection = conn;
                        command.CommandText = @"SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom], [Hierarchy], [Computed] FROM [dbo].[SlabtributeDefinitions]";
                        using(SqlDataReader reader = command.ExecuteReader()) {
                            while(reader.Read()) {
                                Guid uid = reader.GetGuid(0);
                                string name = reader.GetString(1).Trim();
                                string type = reader.GetString(2).Trim();
                                bool Internal = reader.GetBoolean(3);
                                bool readOnly = reader.GetBoolean(4);
                                bool custom = reader.GetBoolean(5);
                                string hierarchy = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                                bool computed = !reader.IsDBNull(7) && !string.IsNullOrEmpty(reader.GetString(7));

                                if(!string.IsNullOrEmpty(hierarchy)) {
                                    foreach(string name2 in hierarchy.Split('\t')) {
                                        definitions.Add(new SlabtributeDefinition(name2, SlabtributeDefinition.SlabtributeType.Choice, Internal, readOnly, custom, computed));
                                    }
                                } else {
                                    definitions.Add(new SlabtributeDefinition(uid, name, GetSlabtributeType(type), Internal, readOnly, custom, computed));
                                }
                            }
                        }
                    }
                }
            } catch(SqlException) { }
        }

        /// <summary>
        /// Maps the SQL type text stored in the definition table; anything not listed, including
        /// different letter case such as "nvarchar(max)", becomes Unknown.
        /// </summary>
        SlabtributeDefinition.SlabtributeType GetSlabtributeType(string type) {
            switch(type) {
                case "nvarchar(32)":
                    return SlabtributeDefinition.SlabtributeType.Choice;
                case "nvarchar(MAX)":
                    return SlabtributeDefinition.SlabtributeType.TextBlob;
                case "real":
                    return SlabtributeDefinition.SlabtributeType.Numeric;
                case "datetime":
                    return SlabtributeDefinition.SlabtributeType.Date;
                case "L":
                    return SlabtributeDefinition.SlabtributeType.L;
                case "bit":
                    return SlabtributeDefinition.SlabtributeType.Boolean;
            }

            return SlabtributeDefinition.SlabtributeType.Unknown;
        }

        /// <summary>
        /// Chooses the reader by schema version: 50 exactly, 51–53, and everything else, so -1 from
        /// a failed version read and any version below 50 use the version 54 query.
        /// </summary>
        public List<SlabtributeDefinition> Definitions {
            get {
                if(definitions == null) {
                    if(DBVersion == 50) {
                        RestoreVersion50Slabtributes();
                    } else if(DBVersion > 50 && DBVersion < 54) {
                        RestoreVersion51Slabtributes();
                    } else {
                        RestoreVersion54Slabtributes();
                    }
                }

                return definitions;
            }
        }

        /// <summary>
        /// Reads the Version extended property through a stored procedure; a missing row,
        /// non-numeric text or any exception gives -1.
        /// </summary>
        int GetDBVersion() {
            try {
                using(SqlConnection conn = new SqlConnection(this.ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.Connection = conn;
                        command.CommandText = @"EXEC [dbo].[GetExtendedProperty] @property = N'Version'";
                        using(SqlDataReader reader = command.ExecuteReader()) {
                            if(reader.Read()) {
                                string version = reader.GetString(0);
                                int value = -1;
                                if(int.TryParse(version, out value)) {
                                    return value;
                                }
                            }
                        }
                    }
                }
            } catch { }

            return -1;
        }

        /// <summary>
        /// Returns false on any exception, so callers get no error detail.
        /// </summary>
        public bool Execute(string sql, Dictionary<string, object> parameters = null) {
            try {
                using(SqlConnection conn = new SqlConnection(ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.CommandText = sql;
                        if(parameters != null) {
                            foreach(KeyValuePair<string, object> parameter in parameters) {
                                // The "@" is stripped from keys, so "@id" and "id" map to the same
                                // parameter; SqlClient accepts names without the prefix. Null
                                // values are sent as DBNull.
                                command.Parameters.Add(new SqlParameter(parameter.Key.Replace("@", ""), parameter.Value ?? DBNull.Value));
                            }
                        }
                        command.ExecuteNonQuery();
                    }
                }
            } catch(Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The scalar must be a SQL int; a bigint, null or empty result fails the unboxing cast and
        /// is reported as -1, the same as a query error.
        /// </summary>
        public int GetInt(string sql) {
            try {
                using(SqlConnection conn = new SqlConnection(ConnectionString)) {
                    conn.Open();

                    using(SqlCommand command = conn.CreateCommand()) {
                        command.CommandText = sql;
                        return (int)command.ExecuteScalar();
                    }
                }
            } catch(Exception) {
            }

            return -1;
        }
    }
}
