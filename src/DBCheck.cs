/*
 * Prepares a SQL Server database for the importer and reads its schema version. Validate first
 * runs an idempotent script that creates the Importer schema and the Companies and
 * PropertyConversion tables if they are missing, then reads the Version extended property on
 * Importer.Companies. Every database error is swallowed: a failed script leaves the database
 * unchanged, and a failed or non-numeric version read yields -1.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SlabImporter
{
	public static class DBCheck
	{
        const int Version = 1;

		/// <summary>
		/// Returns true whatever happens in the two steps it runs.
		/// </summary>
		static public bool Validate(string connectionString)
		{
			EnsureTablesExist(connectionString);

			var version = GetDBVersion(connectionString);
			return true;
		}

		static int GetDBVersion(string connectionString)
		{
			// Reads the extended property named Version attached to the Importer.Companies table.
			string cmdText = @"select value from fn_listextendedproperty('Version', 'SCHEMA', 'Importer', 'Table', 'Companies', NULL, NULL)";
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionString))
				{
					conn.Open();
					using (SqlCommand cmd = new SqlCommand(cmdText, conn))
					{
						using (SqlDataReader rdr = cmd.ExecuteReader())
						{
							if (rdr.Read())
							{
								var version = rdr.GetString(0);
								int ver = -1;
								if (int.TryParse(version, out ver))
								{
									return ver;
								}
							}
						}
					}
				}
			}
			catch
			{
			}

			// Reached when there is no row, the value is not an integer, or any exception is
			// thrown.
			return -1;
		}

		static void EnsureTablesExist(string connectionString)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionString))
				{
					conn.Open();
					// CREATE SCHEMA must be the only statement in its batch, so it is wrapped in
					// EXEC; each NOT EXISTS guard makes the script safe to run again on a prepared
					// database.
					string sql	= @"IF (NOT EXISTS (SELECT * FROM sys.schemas WHERE name = 'Importer'))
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
 END";
					using (SqlCommand cmd = new SqlCommand(sql, conn))
					{
						cmd.ExecuteNonQuery();
					}
				}			
			}
			catch
			{

			}
		}
	}
}
