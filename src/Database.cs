/*
 * Gives the importer access to one SQL Server database through a connection string, opening a
 * fresh connection for each call. Settings read from the database (the increment flag, default
 * slab status, version and slabtribute definitions) are fetched on first use and cached in fields.
 * Definitions depends on DBVersion to choose which columns to read, since later versions add
 * Hierarchy and Computed. Inventory IDs are reserved and optionally committed through stored
 * procedures under a per-instance lock. Execute and GetInt log errors through Trace and report
 * failure as false or -1; the cached getters other than DBVersion and Definitions let exceptions
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Data.SqlClient;
using SlabImporter.Models;

namespace SlabImporter
{
	public class Database
	{
		bool? incrementInventoryIDDisabled;
		string defaultSlabStatus;
		readonly object inventoryIDLock = new object();
		int dbVersion = -1;

		public Database(string connectionString)
		{
			this.ConnectionString = connectionString;
		}

		/// <summary>
		/// True only when the database-level extended property holds exactly "True"; a missing
		/// property makes ExecuteScalar return null, which gives false. The result is cached after
		/// the first successful query.
		/// </summary>
		public bool IncrementInventoryIDDisabled
		{
			get
			{
				if (incrementInventoryIDDisabled == null)
				{
					using (SqlConnection conn = new SqlConnection(this.ConnectionString))
					{
						conn.Open();
						using (var cmd = conn.CreateCommand())
						{
                            cmd.CommandText = "select value from fn_listextendedproperty('IncrementInventoryIDDisabled', NULL, NULL, NULL, NULL, NULL, NULL)";
                            incrementInventoryIDDisabled = (string)cmd.ExecuteScalar() == "True";
						}
					}
				}
				return incrementInventoryIDDisabled == null || incrementInventoryIDDisabled.Value;
			}
		}

		public string DefaultSlabStatus
		{
			get
			{
				// If no matching row exists, ExecuteScalar returns null, the field stays null and
				// the query runs again on the next access.
				if (defaultSlabStatus == null)
				{
					using (SqlConnection conn = new SqlConnection(this.ConnectionString))
					{
						conn.Open();
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = "SELECT State FROM [dbo].[States] WHERE Target='Slab' AND Ordinal=-1";
							defaultSlabStatus = (string)cmd.ExecuteScalar();
						}
					}
				}
				return defaultSlabStatus;
			}
		}

		/// <summary>
		/// Reserves the next ID through CreateInventoryID and, when dbo.CommitInventoryID exists,
		/// commits it. Returns -1 if the output is not a valid long or any step throws. The lock
		/// serializes calls on this instance only.
		/// </summary>
		public long GetAndAdvanceInventoryID()
		{
			try
			{
				lock (inventoryIDLock)
				{
					using (SqlConnection conn = new SqlConnection(this.ConnectionString))
					{
						conn.Open();
						using (var cmd = conn.CreateCommand())
						{
							cmd.CommandText = "[dbo].[CreateInventoryID]";
							cmd.CommandType = CommandType.StoredProcedure;
							var param = new SqlParameter("@newInventoryID", SqlDbType.NVarChar, 32);
							param.Direction = ParameterDirection.Output;
							cmd.Parameters.Add(param);
							cmd.ExecuteNonQuery();
							long id;
							if (long.TryParse(cmd.Parameters["@newInventoryID"].Value.ToString(), out id))
							{
								cmd.CommandText = "SELECT OBJECT_ID('dbo.CommitInventoryID')";
								cmd.CommandType = CommandType.Text;
								object obj = cmd.ExecuteScalar();
								// OBJECT_ID yields NULL when the procedure does not exist, which
								// arrives as DBNull.Value, so the commit is skipped and the ID is
								// still returned.
								if (obj != DBNull.Value)
								{
									cmd.CommandText = "[dbo].[CommitInventoryID]";
									cmd.CommandType = CommandType.StoredProcedure;
									var commitParam = new SqlParameter("@id", SqlDbType.NVarChar, 32);
									commitParam.Value = id;
									// Clearing removes the output parameter of the first
									// procedure, so only @id is sent to the commit procedure.
									cmd.Parameters.Clear();
									cmd.Parameters.Add(commitParam);
									cmd.ExecuteNonQuery();
								}
								return id;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return -1;
		}

		public string ConnectionString { get; private set; }
		public int DBVersion
		{
			get
			{
				// A result of -1 is not cached, so a failed lookup is retried on the next access.
				if (dbVersion == -1)
				{
					dbVersion = GetDBVersion();
				}
				return dbVersion;
			}
		}

		void RestoreVersion50Slabtributes()
		{
			// The list is assigned before the query, so after a SqlException the cache holds
			// whatever rows were read. Definitions then returns that partial list without
			// retrying.
			definitions = new List<SlabtributeDefinition>();
			try
			{
				using (var conn = new SqlConnection(ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.Connection = conn;
						cmd.CommandText = "SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom] FROM [dbo].[SlabtributeDefinitions]";
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								var guid = reader.GetGuid(0);
								var label = reader.GetString(1).Trim();
								var type = reader.GetString(2).Trim();
								var isInternal = reader.GetBoolean(3);
								var isReadOnly = reader.GetBoolean(4);
								var isCustom = reader.GetBoolean(5);

								definitions.Add(new SlabtributeDefinition(guid, label, GetSlabtributeType(type), isInternal, isReadOnly, isCustom, false));
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				Trace.WriteLine(ex);
			}
		}

		void RestoreVersion51Slabtributes()
		{
			definitions = new List<SlabtributeDefinition>();
			try
			{
				using (var conn = new SqlConnection(ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.Connection = conn;
						cmd.CommandText = "SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom], [Hierarchy] FROM [dbo].[SlabtributeDefinitions]";
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								var guid = reader.GetGuid(0);
								var label = reader.GetString(1).Trim();
								var type = reader.GetString(2).Trim();
								var isInternal = reader.GetBoolean(3);
								var isReadOnly = reader.GetBoolean(4);
								var isCustom = reader.GetBoolean(5);
								// Hierarchy is a tab-separated list of ids; e.g. "A\tB" adds two
								// Choice definitions built from "A" and "B" instead of one from
								// this row's id, label and type.
								var hierarchy = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
								if (!string.IsNullOrEmpty(hierarchy))
								{
									//  Create a definition for each parent
									var parents = hierarchy.Split('\t');
									foreach (string id in parents)
									{
										definitions.Add(new SlabtributeDefinition(id, SlabtributeDefinition.SlabtributeType.Choice, isInternal, isReadOnly, isCustom, false));
									}
								}
								else
								{
									definitions.Add(new SlabtributeDefinition(guid, label, GetSlabtributeType(type), isInternal, isReadOnly, isCustom, false));
								}
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				Trace.WriteLine(ex);
			}
		}

		void RestoreVersion54Slabtributes()
		{
			definitions = new List<SlabtributeDefinition>();
			try
			{
				using (var conn = new SqlConnection(ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.Connection = conn;
						cmd.CommandText = "SELECT [DefinitionID], [Name], [Type], [Internal], [ReadOnly], [Custom], [Hierarchy], [Computed] FROM [dbo].[SlabtributeDefinitions]";
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								var guid = reader.GetGuid(0);
								var label = reader.GetString(1).Trim();
								var type = reader.GetString(2).Trim();
								var isInternal = reader.GetBoolean(3);
								var isReadOnly = reader.GetBoolean(4);
								var isCustom = reader.GetBoolean(5);
								var hierarchy = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
								// A row counts as computed when its Computed column is non-null
								// and non-empty; the flag is passed to every definition the row
								// produces.
								var isComputed = !reader.IsDBNull(7) && !string.IsNullOrEmpty(reader.GetString(7));
								if (!string.IsNullOrEmpty(hierarchy))
								{
									//  Create a definition for each parent
									var parents = hierarchy.Split('\t');
									foreach (string id in parents)
									{
										definitions.Add(new SlabtributeDefinition(id, SlabtributeDefinition.SlabtributeType.Choice, isInternal, isReadOnly, isCustom, isComputed));
									}
								}
								else
								{
									definitions.Add(new SlabtributeDefinition(guid, label, GetSlabtributeType(type), isInternal, isReadOnly, isCustom, isComputed));
								}
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				Trace.WriteLine(ex);
			}
		}
		
		/// <summary>
		/// Matches the trimmed SQL type text exactly and case-sensitively, so "nvarchar(max)" in
		/// lower case maps to Unknown.
		/// </summary>
		SlabtributeDefinition.SlabtributeType GetSlabtributeType(string type)
		{
			switch (type)
			{
				case "nvarchar(32)": return SlabtributeDefinition.SlabtributeType.Choice;
				case "nvarchar(MAX)": return SlabtributeDefinition.SlabtributeType.TextBlob;
				case "real": return SlabtributeDefinition.SlabtributeType.Numeric;
				case "datetime": return SlabtributeDefinition.SlabtributeType.Date;
				case "L": return SlabtributeDefinition.SlabtributeType.L; 
				case "bit": return SlabtributeDefinition.SlabtributeType.Boolean;
				case "decimal(19,4)": return SlabtributeDefinition.SlabtributeType.Currency;
				default: return SlabtributeDefinition.SlabtributeType.Unknown;
			}
		}

		List<SlabtributeDefinition> definitions;
		public List<SlabtributeDefinition> Definitions
		{
			get
			{
				if (definitions == null)
				{
					// Version 50 uses the six-column query and versions 51 to 53 add Hierarchy.
					// Anything else, including -1 from a failed lookup, uses the version 54 query
					// with Computed.
					if (DBVersion == 50) //Version 050
					{
						RestoreVersion50Slabtributes();
					}
					else if (DBVersion > 50 && DBVersion < 54)	//Version 051+
					{
						RestoreVersion51Slabtributes();
					}
					else	//Version 054+
					{
						RestoreVersion54Slabtributes();
					}
				}
				return definitions;
			}
		}

		/// <summary>
		/// Retrieve database version
		/// </summary>
		/// <returns>Update Version, or -1</returns>
		int GetDBVersion()
		{
			try
			{
				using (var conn = new SqlConnection(ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.Connection = conn;
						cmd.CommandText = "EXEC [dbo].[GetExtendedProperty] @property = N'Version'";
						using (var reader = cmd.ExecuteReader())
						{
							if (reader.Read())
							{
								var version = reader.GetString(0);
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
			return -1;
		}

		public bool Execute(string sql, Dictionary<string, object> parameters = null)
		{
			try
			{
				using (var conn = new SqlConnection(this.ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = sql;
						if (parameters != null)
						{
							foreach (var item in parameters)
							{
								// Each key has every '@' removed (e.g. "@name" becomes "name"),
								// and a null value is sent as DBNull.Value.
								cmd.Parameters.Add(new SqlParameter(item.Key.Replace("@", ""), item.Value ?? DBNull.Value));
							}
						}
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				return false;
			}
			return true;
		}

		public int GetInt(string sql)
		{
			try
			{
				using (var conn = new SqlConnection(this.ConnectionString))
				{
					conn.Open();
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = sql;
						// The cast needs an int in the first column of the first row; a null
						// result or another column type throws and is reported as -1.
						return (int)cmd.ExecuteScalar();
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				return -1;
			}
		}
	}
}
