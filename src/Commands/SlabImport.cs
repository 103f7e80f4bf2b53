/*
 * Imports slabs read from disk into a SQL Server database and moves their data files into the data
 * directory, returning the slabs that could not be imported. Import stores the connection in a
 * static field, then sends each slab to a version 50 or a version 51 importer. Both importers
 * build INSERT statements whose values go in as @paramN parameters, numbered by ToParameters or
 * ConvertToParam. GetSlabtributeValue turns each attribute into the value to store. The importers
 * import a missing calibration through ImportSlabCalibration when CalibrationExists finds none,
 * and they call RemoveSlab to delete the Slabs row when a later step fails or throws.
 */
using Microsoft.Data.SqlClient;
using SlabImporter.Models;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace SlabImporter.Commands;

public static class SlabImport
{
    /// <summary>
    /// Called once per slab, failed ones included, with the number handled so far and the size of
    /// the input list.
    /// </summary>
    public delegate void ImportProgressHandler(int totalUploaded, int total);

    /// <summary>
    /// Set by every Import call and read by both version importers for the data directory and for
    /// MoveDataFiles, so those importers rely on Import having set it; a later Import call replaces
    /// it.
    /// </summary>
    private static ConnectionString importConnection;

    /// <summary>
    /// Returns the failed slabs in input order, and an empty list means every slab was imported.
    /// Example: with three slabs where the second fails, the result holds that one slab and the
    /// handler sees (1,3), (2,3), (3,3).
    /// </summary>
    public static List<Slab> Import(ConnectionString connection, List<Slab> slabs, ImportProgressHandler? progressHandler)
    {
        importConnection = connection;
        var db = new Database(importConnection.SQLConnectionString);

        var failed = new List<Slab>();
        var total = 0;
        for (var i = 0; i < slabs.Count; i++)
        {
            var diskSlab = slabs[i];
            // Only Version 50 selects the older layout; any other number, such as 49 or 52, goes
            // through the version 51 importer.
            var success = diskSlab.Version == 50 ? ImportVersion50Slab(db, diskSlab as DiskSlab) : ImportVersion51Slab(db, diskSlab as DiskSlab);

            if (!success)
            {
                failed.Add(diskSlab);
            }

            // Pre-increment makes the first report 1 rather than 0, and the last report equals
            // slabs.Count.
            progressHandler?.Invoke(++total, slabs.Count);
        }

        return failed;
    }

    /// <summary>
    /// Writes the Slabs row first, then Slabtributes, CustomSlabtributes, SlabUsableAreas and
    /// finally the data files; later failures delete the Slabs row again.
    /// </summary>
    private static bool ImportVersion50Slab(Database db, DiskSlab slab)
    {
        var slabID = slab.UniqueID;
        try
        {
            // Select both custom and regular slabtributes so we are able to decide later on which ones to include
            var customSlabtributes = slab.Slabtributes.Where(kv => kv.Value.Definition.Custom).Select(x => x.Value).ToList();
            var slabtributes = slab.Slabtributes.Where(kv => !kv.Value.Definition.Custom).Select(x => x.Value).ToList();

            // With no attribute named ParentSlabUID, FirstOrDefault yields a default pair whose
            // Value is null, and the interpolated query then compares SlabID with an empty string.
            var parentSlabtribute = slab.Slabtributes.FirstOrDefault(kv => kv.Value.Definition.Name == "ParentSlabUID").Value;

            var definitions = db.Definitions;
            // Attributes whose names are not among the database definitions are dropped next, so
            // every column named in the inserts below has a definition.
            var defNames = definitions.Select(x => x.Name).ToList();

            // Remove any slabtributes that we don't have definitions for
            slabtributes.RemoveAll(slabtribute => !defNames.Contains(slabtribute.Definition.Name));
            customSlabtributes.RemoveAll(slabtribute => !defNames.Contains(slabtribute.Definition.Name));

            // Single quotes in the value are doubled so they stay inside the SQL string literal.
            var slabQuery = $"SELECT COUNT(*) FROM [dbo].[Slabs] WHERE SlabID='{parentSlabtribute?.ToString()?.Replace("'", "''")}'";

            // A count above zero means the parent slab already exists; otherwise the slab is
            // stored without a parent.
            var parentSlabValid = db.GetInt(slabQuery) > 0;

            Dictionary<string, object>? slabParameters = null;
            if (parentSlabValid)
            {
                var parentSlabUID = slab.GetSlabtributeAsText("ParentSlabUID");
                // The slab ID is formatted into the text, while the parent ID goes in as a
                // parameter.
                slabQuery = "INSERT INTO [dbo].[Slabs] (SlabID, ParentSlabUID, Template, UpdatePresentation) VALUES ('{0}', @parentSlabUID, 0, 1)";
                slabQuery = string.Format(slabQuery, slabID);
                slabParameters = new Dictionary<string, object>
                {
                    { "@parentSlabUID", !string.IsNullOrEmpty(parentSlabUID) && parentSlabValid ? parentSlabUID : null }
                };
            }
            else
            {
                slabQuery = "INSERT INTO [dbo].[Slabs] (SlabID, Template, UpdatePresentation) VALUES ('{0}', 0, 1)";
                slabQuery = string.Format(slabQuery, slabID);
            }

            // A failure here returns without RemoveSlab because this call has not written a Slabs
            // row yet.
            if (!db.Execute(slabQuery, slabParameters))
            {
                return false;
            }

            // UniqueID, ParentSlabUID and Template are already set by the Slabs insert above, and
            // usable areas go to their own table. These and the validity and change-tracking names
            // are kept out of the Slabtributes insert.
            slabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UniqueID");
            slabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "ParentSlabUID");
            slabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "Template");
            slabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UsableArea");
            slabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "validfrom", StringComparison.OrdinalIgnoreCase));
            slabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "validto", StringComparison.OrdinalIgnoreCase));
            slabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "lastchangedby", StringComparison.OrdinalIgnoreCase));

            var columns = new List<string>();
            var values = new List<object>();

            // Insert slabtribute values for static import
            foreach (var slabtribute in slabtributes)
            {
                // Slabsize is deprecated, dont attempt to import it
                if (slabtribute.Definition.Name == "L")
                {
                    continue;
                }

                columns.Add(slabtribute.Definition.Name);
                // The whole filtered list is passed in so GetSlabtributeValue can read sibling
                // attributes such as InventoryID.
                values.Add(GetSlabtributeValue(slabtribute, db, slabtributes));
            }

            // The calibration is settled before any attribute row is written; if it cannot be
            // imported, only the Slabs row exists and RemoveSlab deletes it.
            if (!CalibrationExists(db, slab.CalibrationID, slab.CalibrationName))
            {
                if (!ImportSlabCalibration(db, slab, true))
                {
                    RemoveSlab(db, slabID);
                    return false;
                }
            }

            // Column i pairs with @param i because both lists were filled in the same order. For
            // example, columns [Brand, Status] give "(SlabUID, Brand, Status) VALUES ('id',
            // @param0, @param1)".
            var slabtributeParameters = ToParameters(values);
            slabQuery = string.Format("INSERT INTO [dbo].[Slabtributes] (SlabUID, {0}) VALUES ('{1}', {2})",
                string.Join(", ", columns),
                slabID,
                string.Join(", ", slabtributeParameters.Keys)
            );

            if (!db.Execute(slabQuery, slabtributeParameters))
            {
                RemoveSlab(db, slabID);
                return false;
            }

            columns.Clear();
            values.Clear();

            // Insert slabtribute values for custom import
            foreach (var slabtribute in customSlabtributes)
            {
                columns.Add(slabtribute.Definition.Name);
                // Custom values look up siblings only among the custom attributes.
                values.Add(GetSlabtributeValue(slabtribute, db, customSlabtributes));
            }

            // Insert custom slabtributes
            if (columns.Count > 0)
            {
                // Numbering restarts at @param0 because this is a separate statement with its own
                // parameter set.
                var customParameters = ToParameters(values);
                var customQuery = string.Format("INSERT INTO [dbo].[CustomSlabtributes] (SlabUID, {0}) VALUES ('{1}', {2})",
                    string.Join(", ", columns),
                    slabID,
                    string.Join(", ", customParameters.Keys)
                );

                if (!db.Execute(customQuery, customParameters))
                {
                    RemoveSlab(db, slabID);
                    return false;
                }
            }

            // Import in all usable areas
            foreach (var usableArea in slab.UsableAreas)
            {
                // Each usable area gets a fresh ID; the numbers go in as parameters, NaN as NULL.
                var usableAreaQuery = "INSERT INTO [dbo].[SlabUsableAreas] (SlabUsableAreaID, SlabUID, X, Y, A, B, C, D, Rotation) VALUES ('{0}', '{1}', @param0, @param1, @param2, @param3, @param4, @param5, @param6)";
                usableAreaQuery = string.Format(usableAreaQuery, Guid.NewGuid(), slab.UniqueID);
                // The value order X, Y, A, B, C, D, Rotation must match the column list above,
                // because @param0 to @param6 are assigned by position.
                var usableAreaParameters = ToParameters(new[] { usableArea.CenterX, usableArea.CenterY, usableArea.A, usableArea.B, usableArea.C, usableArea.D, usableArea.Rotation }.Select(number => double.IsNaN(number) ? null : (object)number).ToList());
                if (!db.Execute(usableAreaQuery, usableAreaParameters))
                {
                    RemoveSlab(db, slabID);
                    return false;
                }
            }

            // Data files go to a folder named after the slab ID under the data directory of the
            // connection that Import stored.
            var toPath = Path.Combine(importConnection.DataDirectory, slabID.ToString());
            if (!slab.MoveDataFiles(importConnection, toPath, false))
            {
                RemoveSlab(db, slabID);
                return false;
            }

            return true;
        } catch(Exception ex)
        {
            // The exception is traced and not rethrown, so one bad slab is counted as failed and
            // Import goes on with the rest.
            Trace.WriteLine(ex);
            RemoveSlab(db, slabID);
        }

        return false;
    }

    private static Dictionary<string, object> ToParameters(List<object> values)
    {
        // Keys run from @param0 upward in list order; an empty list gives an empty dictionary.
        var parameters = new Dictionary<string, object>();
        for (var i = 0; i < values.Count; i++)
        {
            parameters.Add(ConvertToParam(i), values[i]);
        }

        return parameters;
    }

    private static void RemoveSlab(Database database, Guid slabID)
    {
        // Deletes by ID from Slabs alone. The result of Execute is not checked, so a failed delete
        // is not reported to the caller.
        var removeQuery = "DELETE FROM Slabs WHERE SlabID='" + slabID.ToString() + "'";
        database.Execute(removeQuery);
    }

    /// <summary>
    /// Name checks come before the type switch and take precedence over it. For example, a Status
    /// attribute of any type yields the database default status, and the value on disk is ignored.
    /// </summary>
    private static object? GetSlabtributeValue(Slabtribute slabtribute, Database database, List<Slabtribute> slabtributes)
    {
        if (slabtribute.Definition.Name == "SourceID")
        {
            // SourceID takes the initial value of the InventoryID sibling, not its own value.
            return slabtributes.FirstOrDefault((s) => s.Definition.Name == "InventoryID").InitialValue;
        }
        else if (slabtribute.Definition.Name == "Brand")
        {
            return slabtribute.Value;
        }
        else if (slabtribute.Definition.Name == "LocationMarks")
        {
            // The attribute is looked up again by name in the list, so the first LocationMarks
            // entry there decides; a null or empty initial value becomes null.
            var locationMarks = slabtributes.FirstOrDefault((s) => s.Definition.Name == "LocationMarks");

            if(locationMarks.InitialValue == null || string.IsNullOrEmpty(locationMarks.InitialValue.ToString()))
            {
                return null;
            }

            return locationMarks.InitialValue;
        }
        else if (slabtribute.Definition.Name == "Status")
        {
            return database.DefaultSlabStatus;
        }
        else if ((slabtribute.Definition.Name == "ParentSlabUID"
            || slabtribute.Definition.Name == "CalibrationUID")
            && (slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString())))
        {
            // Blank ID references become null rather than an empty string.
            return null;
        }
        else if (slabtribute.Definition.Name == "Template"
            && (slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString())))
        {
            // A blank Template becomes 0.
            return 0;
        }

        switch (slabtribute.Definition.Type)
        {
            case SlabtributeDefinition.SlabtributeType.Boolean:
                // A missing boolean defaults to false.
                return slabtribute.Value == null ? false : slabtribute.Value;
            case SlabtributeDefinition.SlabtributeType.TextBlob:
            case SlabtributeDefinition.SlabtributeType.Text32:
            case SlabtributeDefinition.SlabtributeType.Choice:
                return slabtribute.Value;
            case SlabtributeDefinition.SlabtributeType.Numeric:
            case SlabtributeDefinition.SlabtributeType.Currency:
                // Blank numbers become null. For example, a Numeric value of "" returns null,
                // while "12.5" is returned as given.
                if (slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString()))
                {
                    return null;
                }
                return slabtribute.Value;
            case SlabtributeDefinition.SlabtributeType.Date:
                return slabtribute.Value;
        }

        // Types not listed in the switch produce null.
        return null;
    }


    /// <summary>
    /// Writes the attributes and the first usable area as columns of a single Slabs row, then moves
    /// the data files. Unlike the version 50 path, it writes no Slabtributes, CustomSlabtributes or
    /// SlabUsableAreas rows.
    /// </summary>
    private static bool ImportVersion51Slab(Database db, DiskSlab slab)
    {
        var slabID = slab.UniqueID;
        try
        {
            var columnNames = new List<string>();
            var values = new Dictionary<string, object>();

            var definitions = db.Definitions;
            definitions.RemoveAll((def) => def.Computed); // We can't import computed slabtributes
            var validSlabtributes = new List<Slabtribute>();
            // Attributes are gathered in definition order, and only when the slab has a key equal
            // to the definition name.
            definitions.ForEach((def) =>
            {
                if (slab.Slabtributes.ContainsKey(def.Name)) validSlabtributes.Add(slab.Slabtributes[def.Name]);
            });
            
            // Remove columns which should not also be imported
            validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UniqueID");
            validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "Location");
            validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UsableArea");
            validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "L");
            validSlabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "validfrom", StringComparison.OrdinalIgnoreCase));
            validSlabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "validto", StringComparison.OrdinalIgnoreCase));
            validSlabtributes.RemoveAll(slabtribute => string.Equals(slabtribute.Definition.Name, "lastchangedby", StringComparison.OrdinalIgnoreCase));


            var parentSlabtribute = slab.Slabtributes.FirstOrDefault(kv => kv.Value.Definition.Name == "ParentSlabUID").Value;
            var parentSlabQuery = $"SELECT COUNT(*) FROM [dbo].[Slabs] WHERE SlabID='{parentSlabtribute?.Value?.ToString()?.Replace("'", "''")}'";            
            // ParentSlabUID is dropped when missing, blank or when no existing slab has that ID.
            if (string.IsNullOrWhiteSpace(parentSlabtribute?.Value?.ToString()) || db.GetInt(parentSlabQuery) <= 0)
            {
                validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "ParentSlabUID");
            }

            // The usable-area block below shares this index, so its parameters continue the
            // numbering. With five attributes, the usable values become @param5 to @param11.
            var index = 0;

            for (; index < validSlabtributes.Count; index++)
            {
                var slabtribute = validSlabtributes[index];

                // Brackets quote each column name.
                columnNames.Add("[" + slabtribute.Definition.Name + "]");
                values.Add(ConvertToParam(index), GetSlabtributeValue(slabtribute, db, validSlabtributes));
            }

            // Only the first usable area is stored; NaN becomes NULL and other numbers are stored
            // as text with a dot.
            if(slab.UsableAreas.Any())
            {
                var usableArea = slab.UsableAreas.FirstOrDefault();
                
                columnNames.Add("[UsableA]");
                if (double.IsNaN(usableArea.A))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.A.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableB]");
                if (double.IsNaN(usableArea.B))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.B.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableC]");
                if (double.IsNaN(usableArea.C))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.C.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableD]");
                if (double.IsNaN(usableArea.D))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.D.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableX]");
                if (double.IsNaN(usableArea.CenterX))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.CenterX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableY]");
                if (double.IsNaN(usableArea.CenterY))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.CenterY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                columnNames.Add("[UsableRotation]");
                if (double.IsNaN(usableArea.Rotation))
                {
                    values.Add(ConvertToParam(index++), null);
                }
                else
                {
                    values.Add(ConvertToParam(index++), usableArea.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // The calibration ID can be null for some slabs, handle this
            // an empty CalibrationUID means calibration is removed
            if (slab.CalibrationID != null && slab.CalibrationID != Guid.Empty)
            {
                // The calibration is made to exist before the slab row that refers to it is
                // inserted.
                if(!CalibrationExists(db, slab.CalibrationID, slab.CalibrationName))
                {
                    if(!ImportSlabCalibration(db, slab))
                    {
                        RemoveSlab(db, slabID);
                        return false;
                    }
                }
            }
            else
            {
                // The position in columnNames equals the number in @paramN because both were
                // appended from zero in lockstep, so the same index removes the matching value.
                var calibrationIndex = columnNames.IndexOf("[CalibrationUID]");
                if (calibrationIndex != -1)
                {
                    values.Remove(ConvertToParam(calibrationIndex));
                    columnNames.RemoveAt(calibrationIndex);
                }
            }

            var columns = string.Join(", ", columnNames);
            var parameterNames = string.Join(", ", values.Keys);

            // One INSERT carries every column. A failure returns without RemoveSlab because
            // nothing was written for this slab.
            var slabQuery = $"INSERT INTO [dbo].[Slabs] (SlabID, {columns}) VALUES('{slabID}', {parameterNames})";

            if (!db.Execute(slabQuery, values))
            {
                return false;
            }

            var toPath = Path.Combine(importConnection.DataDirectory, slabID.ToString());
    
            // The files are moved only once the row is in place, and a failed move deletes the row
            // again.
            if(!slab.MoveDataFiles(importConnection, toPath, false))
            {
                RemoveSlab(db, slabID);
                return false;
            }

            return true;
        } catch(Exception ex)
        {
            Trace.WriteLine(ex);
            RemoveSlab(db, slabID);
        }

        return false;
    }

    private static string ConvertToParam(int index)
    {
        return "@param" + index.ToString();
    }

    /// <summary>
    /// A non-empty CalibrationName takes precedence and creates a name-only calibration. Otherwise
    /// the stream's bytes are stored under the slab's CalibrationID. With neither a name nor an ID
    /// there is nothing to import, which counts as success.
    /// </summary>
    private static bool ImportSlabCalibration(Database db, DiskSlab slab, bool version50 = false)
    {
        if (!string.IsNullOrEmpty(slab.CalibrationName))
        {
            return ImportSlabCalibrationV1(db, slab);
        }

        if (!slab.CalibrationID.HasValue)
        {
            return true;
        }

        var sql = "INSERT INTO [dbo].[Calibrations] (CalibrationID, Name, Data, Inactive, Timestamp) VALUES ('{0}', 'imported', @data, 1, '{1}')";
        // Inserted as inactive, with the name 'imported' and the current local time.
        sql = string.Format(sql, slab.CalibrationID, DateTime.Now);

        try
        {
            using var dataStream = slab.GetCalibrationStream();
            using var sqlConnection = new SqlConnection(db.ConnectionString);
            sqlConnection.Open();
            using var command = sqlConnection.CreateCommand();
            command.CommandText = sql;
            // The binary parameter is sized to the byte count of the stream's array.
            command.Parameters.Add(new SqlParameter("@data", SqlDbType.Binary, dataStream.ToArray().Length)
            {
                Value = dataStream.ToArray()
            });
            // Success means exactly one row was inserted; any exception is traced and reported as
            // false.
            return command.ExecuteNonQuery() == 1;
        } catch(Exception ex)
        {
            Trace.WriteLine(ex);
            return false;
        }
    }

    /// <summary>
    /// Stores the calibration name with a fresh ID and no data, so the new row's ID is not the
    /// slab's CalibrationID. Any exception returns false without tracing.
    /// </summary>
    private static bool ImportSlabCalibrationV1(Database db, DiskSlab slab)
    {
        var sql = "INSERT INTO [dbo].[Calibrations] (CalibrationID, Name, Data, Inactive, Timestamp, Photostation) VALUES ('{0}', @name, NULL, 1, '{1}', '')";
        sql = string.Format(sql, Guid.NewGuid(), DateTime.Now);

        try
        {
            using var sqlConnection = new SqlConnection(db.ConnectionString);
            sqlConnection.Open();
            using var command = sqlConnection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@name", slab.CalibrationName);
            return command.ExecuteNonQuery() == 1;
        }
        catch
        {
            return false;
        }
    }

    private static bool CalibrationExists(Database db, Guid? calibrationUID, string calibrationName)
    {
        // A non-null name is looked up first; an empty string still takes this path.
        if (calibrationName != null)
        {
            try
            {
                using var sqlConnection = new SqlConnection(db.ConnectionString);
                sqlConnection.Open();
                using var command = sqlConnection.CreateCommand();
                command.CommandText = "SELECT CalibrationID FROM [dbo].[Calibrations] WHERE Name=@name";
                command.Parameters.AddWithValue("@name", calibrationName);

                using var reader = command.ExecuteReader();
                // Any matching row counts as existing. If the query throws, the method falls
                // through to the ID check.
                return reader.HasRows;
            }
            catch
            {
            }
        }

        // An empty ID counts as present, so no calibration is imported for it.
        if(calibrationUID == Guid.Empty)
        {
            return true;
        }

        var sql = string.Format("SELECT CalibrationID FROM [dbo].[Calibrations] WHERE CalibrationID='{0}'", calibrationUID);

        try
        {
            using var sqlConnection = new SqlConnection(db.ConnectionString);
            sqlConnection.Open();
            using var command = sqlConnection.CreateCommand();
            command.CommandText = sql;

            using var reader = command.ExecuteReader();
            // Errors end in false, which makes the callers try to import the calibration.
            return reader.HasRows;
        }
        catch
        {
        }

        return false;
    }
}
