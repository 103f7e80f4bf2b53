using System;
using System.Data.SqlClient;

namespace SlabImporter {
    /// <summary>
    /// Creates the Importer schema and its two tables when absent; existing tables are never
    /// altered.
    /// </summary>
    public static class DBCheck {
        const int Version = 1;

        /// <summary>
        /// Always returns true: table creation errors are swallowed and the version read is
        /// discarded.
        /// </summary>
        public static bool Validate(string connectionString) {
            EnsureTablesExist(connectionString);

            GetDBVersion(connectionString);
            return true;
        }

        private static int GetDBVersion(string connectionString) {
            // Reads the Version property attached to Importer.Companies; the script below never
            // sets it, so -1 is returned unless it was added separately.
            string sql = @"select value from fn_listextendedproperty('Version', 'SCHEMA', 'Importer', 'Table', 'Companies', NULL, NULL)";

            try {
                using(SqlConnection conn = new SqlConnection(connectionString)) {
                    conn.Open();

                    using(SqlCommand command = new SqlCommand(sql, conn)) {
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

        static void EnsureTablesExist(string connectionString) {
            try {
                using(SqlConnection conn = new SqlConnection(connectionString)) {
                    conn.Open();

                    // Schema creation is wrapped in EXEC because CREATE SCHEMA must be the only
                    // statement in its batch.
                    using(SqlCommand command = new SqlCommand(@"IF (NOT EXISTS (SELECT * FROM sys.schemas WHERE name = 'Importer'))
BEGIN
	EXEC ('CREATE SCHEMA [Importer] AUTHORIZATION [dbo]')
END
IF(NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Importer' AND  TABLE_NAME = 'Companies'))
 BEGIN
 	CREATE TABLE [Importer].[Companies](
 		[CompanyID] [uniqueidentifier] NOT NULL,
 		[CompanyName] [nvarchar](50) NOT NULL,
 		[BrandIDs] [nvarchar](max) NOT NULL
		PRIMARY KEY (CompanyID)
 	)
 END
 IF(NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Importer' AND  TABLE_NAME = 'PropertyConversion'))
 BEGIN
 	CREATE TABLE [Importer].[PropertyConversion](
		[ConversionID] [uniqueidentifier] NOT NULL,
		[CompanyUID] [uniqueidentifier] NOT NULL,
		[LocalPropertyName] [nvarchar](64) NOT NULL,
		[RemotePropertyName] [nvarchar](64) NULL,
		[Script] [nvarchar](max) NULL
		PRIMARY KEY (ConversionID)
	)
 END", conn)) {
                        command.ExecuteNonQuery();
                    }
                }
            } catch { }
        }
    }
}
