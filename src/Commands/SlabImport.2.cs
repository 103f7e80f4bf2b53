using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SlabImporter.Models;
using System.IO;
using System.Data.SqlClient;

namespace SlabImporter.Commands
{
    public static class SlabImport
    {
        /// <summary>
        /// Reports the count of slabs processed so far, failed ones included, and the total.
        /// </summary>
        public delegate void ImportProgressHandler(int totalUploaded, int total);

        /// <summary>
        /// Set at the start of each Import call; the per-version import methods read its
        /// DataDirectory when moving data files.
        /// </summary>
        static ConnectionString importConnection;

        /// <summary>
        /// Returns slabs that could not be imported
        /// </summary>
        public static List<Slab> Import(ConnectionString importConnection2, List<Slab> slabs, ImportProgressHandler progressHandler)
        {
            importConnection = importConnection2;

            var database = new Database(importConnection.SQLConnectionString);

            var errors = new List<Slab>();

            // Slabs are processed one at a time, so one slab failing does not stop the rest, and
            // progress is reported after every slab.
            for(int i = 0; i < slabs.Count; i++){
                var slab = slabs[i];

                var result = false;
                // Only version 50 takes the older path; every other version number is imported as
                // version 51.
                if(slab.Version == 50){
                    result = ImportVersion50Slab(database, slab as DiskSlab);
                }else{
                    result = ImportVersion51Slab(database, slab as DiskSlab);
                }

                if(!result){
                    errors.Add(slab);
                }

                progressHandler?.Invoke(i + 1, slabs.Count);
            }

            return errors;
        }

        static bool ImportVersion50Slab(Database db, DiskSlab slab)
        {
            var uniqueID = slab.UniqueID;

            try{
                var customSlabtributes = 
                    slab.Slabtributes.Where(kv => kv.Value.Definition.Custom)
                    .Select(x => x.Value).ToList();

                var stributes = 
                    slab.Slabtributes.Where(kv => !kv.Value.Definition.Custom)
                    .Select(x => x.Value).ToList();

                // This is the ParentSlabUID attribute itself, not its value, and it is null when
                // the slab has none.
                var parentSlabUID = 
                    slab.Slabtributes.FirstOrDefault(kv => kv.Value.Definition.Name == "ParentSlabUID").Value;

                // Attributes whose name is not a known definition are dropped, since each name
                // becomes a column in the insert below.
                var defNames = db.Definitions.Select(x => x.Name).ToList();
                stributes.RemoveAll(slabtribute => !defNames.Contains(slabtribute.Definition.Name));
                customSlabtributes.RemoveAll(slabtribute => !defNames.Contains(slabtribute.Definition.Name));

                // The ParentSlabUID column is written only when the slab this attribute points to
                // is already in the database; otherwise the shorter insert without it is used.
                var existsInDatabase = Convert.ToBoolean(CountSlabs(db, parentSlabUID) > 0);
                
                string slabsQuery;
                var slabsParams = new Dictionary<string, object>();
                if(existsInDatabase){
                    var parentSlab = slab.GetSlabtributeAsText("ParentSlabUID");
                    slabsQuery = "INSERT INTO [dbo].[Slabs] (SlabID, ParentSlabUID, Template, UpdatePresentation) VALUES ('{0}', {1}, 0, 1)";
                    if(string.IsNullOrEmpty(parentSlab) || !existsInDatabase){
                        slabsQuery = string.Format(slabsQuery, uniqueID, "NULL");
                    }else{
                        slabsQuery = string.Format(slabsQuery, uniqueID, "@parentSlab");
                        slabsParams.Add("@parentSlab", parentSlab);
                    }
                }else{
                    slabsQuery = "INSERT INTO [dbo].[Slabs] (SlabID, Template, UpdatePresentation) VALUES ('{0}', 0, 1)";
                    slabsQuery = string.Format(slabsQuery, uniqueID);
                }

                // The Slabs row goes in first because the later rows are keyed by this slab's ID.
                // After this point, RemoveSlab is how a failure undoes the slab.
                if(!db.Execute(slabsQuery, slabsParams))
                {
                    return false;
                }

                //Remove non stributes
                stributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UniqueID");
                stributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "ParentSlabUID");
                stributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "Template");
                stributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UsableArea");


                var stributeKeys = new List<string>();
                var stributeValues = new List<object>();
                foreach(var slabtribute in stributes){
                    // Attributes named L are never written as columns.
                    if(slabtribute.Definition.Name != "L"){
                        stributeKeys.Add(slabtribute.Definition.Name);
                        stributeValues.Add(GetSlabtributeValue(slabtribute, db, stributes));
                    }
                }

                // The calibration is checked and, if needed, imported before the attribute rows
                // are written, and a failure there removes the slab.
                if(CalibrationExists(db, slab.CalibrationID, slab.CalibrationName) == false)
                {
                    if(!ImportSlabCalibration(db, slab, true))
                    {
                        RemoveSlab(db, uniqueID);
                        return false;
                    }
                }

                // The keys come out as @param0, @param1 and so on, in the same order as
                // stributeKeys. For example, the values [x, y] give "@param0, @param1", which
                // lines up with the first two column names.
                var stributeParams = ToParameters(stributeValues);
                var query = $"INSERT INTO [dbo].[Slabtributes] (SlabUID, {string.Join<string>(", ", stributeKeys)}) VALUES ('{uniqueID}', {string.Join<string>(", ", stributeParams.Keys)})";
                if(!db.Execute(query, stributeParams))
                {
                    return false;
                }

                stributeKeys.Clear();
                stributeValues.Clear();
                foreach(var slabtribute in customSlabtributes){
                    stributeKeys.Add(slabtribute.Definition.Name);
                    stributeValues.Add(GetSlabtributeValue(slabtribute, db, customSlabtributes));
                }

                // The custom attribute row is inserted only when at least one custom attribute is
                // left after filtering.
                if(stributeKeys.Count > 0){
                    var customParams = ToParameters(stributeValues);
                    var customStributesQuery = $"INSERT INTO [dbo].[CustomSlabtributes] (SlabUID, {string.Join(", ", stributeKeys)}) VALUES ('{uniqueID}', {string.Join(", ", customParams.Keys)})";
                    if(!db.Execute(customStributesQuery, customParams))
                    {
                        RemoveSlab(db, uniqueID);
                        return false;
                    }
                }

                // Each usable area gets its own row with a new ID, so the same slab imported twice
                // gets different area IDs.
                foreach(var usableArea in slab.UsableAreas){
                    var usableAreaID = Guid.NewGuid();
                    var usableAreaQuery = $"INSERT INTO [dbo].[SlabUsableAreas] (SlabUsableAreaID, SlabUID, X, Y, A, B, C, D, Rotation) VALUES ('{usableAreaID}', '{slab.UniqueID}', {usableArea.CenterX}, {usableArea.CenterY}, {usableArea.A}, {usableArea.B}, {usableArea.C}, {usableArea.D}, {usableArea.Rotation})";
                    if(!db.Execute(usableAreaQuery))
                    {
                        RemoveSlab(db, uniqueID);
                        return false;
                    }
                }

                // Data files are moved last, after all database rows exist, and if the move fails
                // the slab rows are removed.
                var slabDataDirWithUID = Path.Combine(importConnection.DataDirectory, uniqueID.ToString());
                if(!slab.MoveDataFiles(importConnection, slabDataDirWithUID))
                {
                    RemoveSlab(db, uniqueID);
                    return false;
                }

                return true;
            }catch(Exception){
                RemoveSlab(db, uniqueID);
            }

            return false;
        }

        static void RemoveSlab(Database database, Guid slabID)
        {
            database.Execute("DELETE FROM Slabs WHERE SlabID='" + slabID + "'");
        }        

        static Dictionary<string, object> ToParameters(List<object> values)
        {
            var result = new Dictionary<string, object>();
            for(int i = 0; i < values.Count; i++){
                result.Add(ConvertToParam(i), values[i]);
            }
            return result;
        }

        static int CountSlabs(Database db, object slabID)
        {
            using(var connection = new SqlConnection(db.ConnectionString))
            {
                connection.Open();
                using(var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM [dbo].[Slabs] WHERE SlabID=@slabID";
                    // A null slab ID is sent as an empty string, which gives a count of zero.
                    cmd.Parameters.AddWithValue("@slabID", Convert.ToString(slabID) ?? string.Empty);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Gives the value to store for one attribute. Some names are handled specially: SourceID
        /// takes the InventoryID attribute's InitialValue, Status always takes the database
        /// default, and a blank Template becomes 0. For LocationMarks, a blank InitialValue becomes
        /// null.
        /// </summary>
        static object GetSlabtributeValue(Slabtribute slabtribute, Database database, List<Slabtribute> slabtributes)
        {
            if(slabtribute.Definition.Name == "SourceID"){
                // This needs an InventoryID attribute in slabtributes; if there is none,
                // FirstOrDefault returns null and reading it throws.
                return slabtributes.FirstOrDefault(s => s.Definition.Name == "InventoryID").InitialValue;
            }else if(slabtribute.Definition.Name == "Brand")
            {
                return slabtribute.Value;
            }else if(slabtribute.Definition.Name == "LocationMarks")
            {
                var locationMarksSlabtribute =
                    slabtributes.FirstOrDefault(s => s.Definition.Name == "LocationMarks");
                if(locationMarksSlabtribute.InitialValue == null || string.IsNullOrEmpty(locationMarksSlabtribute.InitialValue.ToString()))
                {
                    return null;
                }else
                {
                    return locationMarksSlabtribute.InitialValue;
                }
            }else if(slabtribute.Definition.Name == "Status"){
                return database.DefaultSlabStatus;
            }else if((slabtribute.Definition.Name == "ParentSlabUID" || slabtribute.Definition.Name == "CalibrationUID") && (slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString()))){
                return null;
            }else if(slabtribute.Definition.Name == "Template" && (slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString()))){
                return 0;
            }

            switch(slabtribute.Definition.Type){
                case SlabtributeDefinition.SlabtributeType.Boolean:
                    // A missing Boolean value is stored as false.
                    return slabtribute.Value ?? false;
                case SlabtributeDefinition.SlabtributeType.TextBlob:
                case SlabtributeDefinition.SlabtributeType.Text32:
                case SlabtributeDefinition.SlabtributeType.Choice:
                    return slabtribute.Value;
                case SlabtributeDefinition.SlabtributeType.Numeric:
                    // A blank Numeric value is stored as null, so an empty string never reaches a
                    // numeric column.
                    if(slabtribute.Value == null || string.IsNullOrEmpty(slabtribute.Value.ToString()))
                    {
                        return null;
                    }else
                    {
                        return slabtribute.Value;
                    }
                case SlabtributeDefinition.SlabtributeType.Date:
                    return slabtribute.Value;
                default:
                    return null;
            }
        }

        static SlabtributeDefinition.SlabtributeType SlabtributeTypeFromString(string slabtributeType)
        {
            switch(slabtributeType){
                case "Choice":
                    return SlabtributeDefinition.SlabtributeType.Choice;
                case "Numeric":
                    return SlabtributeDefinition.SlabtributeType.Numeric;
                case "Boolean":
                    return SlabtributeDefinition.SlabtributeType.Boolean;
                case "Text32":
                    return SlabtributeDefinition.SlabtributeType.Text32;
                case "TextBlob":
                    return SlabtributeDefinition.SlabtributeType.TextBlob;
                case "Date":
                    return SlabtributeDefinition.SlabtributeType.Date;
                case "L":
                    return SlabtributeDefinition.SlabtributeType.L;
                default:
                    // Any type name not listed here maps to All.
                    return SlabtributeDefinition.SlabtributeType.All;
            }
        }

        static bool ImportVersion51Slab(Database db, DiskSlab slab)
        {
            try{
                var queryParams = new List<string>();
                var parameters = new Dictionary<string, object>();

                // Computed definitions are left out, since they are not written by the import. The
                // columns follow the order of the definitions.
                var definitions = db.Definitions;
                definitions.RemoveAll(def => def.Computed);

                var validSlabtributes = new List<Slabtribute>();
                definitions.ForEach(def => {
                    if(slab.Slabtributes.ContainsKey(def.Name)){
                        validSlabtributes.Add(slab.Slabtributes[def.Name]);
                    }
                });

                // These are left out of the Slabs columns. UniqueID is written as SlabID instead.
                validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UniqueID");
                validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "Location");
                validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "UsableArea");
                validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "L");

                var parentSlab = 
                    slab.Slabtributes.FirstOrDefault(kv => kv.Value.Definition.Name == "ParentSlabUID").Value;

                var mortherSlabID = parentSlab.Value;
                // The parent column is dropped when the value is blank or the parent slab is not
                // already in the database.
                if(string.IsNullOrWhiteSpace(parentSlab.Value?.ToString()) || CountSlabs(db, mortherSlabID) == 0){
                    validSlabtributes.RemoveAll(slabtribute => slabtribute.Definition.Name == "ParentSlabUID");
                }

                int f = 0;
                // f is declared outside the loop so that the usable-area parameters continue the
                // numbering. For example, 5 attributes use @param0 to @param4, and UsableA then
                // takes @param5.
                for(; f < validSlabtributes.Count; f++){
                    var slabtribute = validSlabtributes[f];
                    queryParams.Add($"[{slabtribute.Definition.Name}]");
                    // Each parameter index equals the column's position in queryParams. The
                    // CalibrationUID removal below depends on this.
                    parameters.Add(ConvertToParam(f), GetSlabtributeValue(slabtribute, db, validSlabtributes));
                }

                // Only the first usable area is stored, as columns on the Slabs row.
                if(slab.UsableAreas.Any()){
                    var usableArea = slab.UsableAreas.FirstOrDefault();
                    queryParams.Add("[UsableA]");
                    if(double.IsNaN(usableArea.A)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.A.ToString());
                    }

                    queryParams.Add("[UsableB]");
                    if(double.IsNaN(usableArea.B)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.B.ToString());
                    }

                    queryParams.Add("[UsableC]");
                    if(double.IsNaN(usableArea.C)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.C.ToString());
                    }

                    queryParams.Add("[UsableD]");
                    if(double.IsNaN(usableArea.D)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.D.ToString());
                    }

                    queryParams.Add("[UsableX]");
                    if(double.IsNaN(usableArea.CenterX)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.CenterX.ToString());
                    }

                    queryParams.Add("[UsableY]");
                    if(double.IsNaN(usableArea.CenterY)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.CenterY.ToString());
                    }

                    queryParams.Add("[UsableRotation]");
                    if(double.IsNaN(usableArea.Rotation)){
                        parameters.Add(ConvertToParam(f++), "NULL");
                    }else{
                        parameters.Add(ConvertToParam(f++), usableArea.Rotation.ToString());
                    }
                }

                var uniqueID = slab.UniqueID;
                // With a calibration ID, the calibration is imported when it is missing. Without
                // one, the CalibrationUID column and its parameter are taken out together so the
                // column and value lists stay the same length.
                if(slab.CalibrationID != null && !slab.CalibrationID.Equals(Guid.Empty)){
                    if(CalibrationExists(db, slab.CalibrationID, slab.CalibrationName) == false && !ImportSlabCalibration(db, slab))
                    {
                        RemoveSlab(db, uniqueID);
                        return false;
                    }
                }else{
                    var calibrationIdx = queryParams.IndexOf("[CalibrationUID]");
                    if(calibrationIdx != -1){
                        // Works because CalibrationUID was added in the attribute loop, where a
                        // column's position and its parameter index are the same number.
                        parameters.Remove(ConvertToParam(calibrationIdx));
                        queryParams.RemoveAt(calibrationIdx);
                    }
                }

                var paramString = string.Join(", ", queryParams);
                var paramValues = string.Join(", ", parameters.Keys);
                var slabQuery = $"INSERT INTO [dbo].[Slabs] (SlabID, {paramString}) VALUES('{uniqueID}', {paramValues})";
                if(!db.Execute(slabQuery, parameters))
                {
                    return false;
                }

                var slabDataDirWithUID = Path.Combine(importConnection.DataDirectory, uniqueID.ToString());
                if(!slab.MoveDataFiles(importConnection, slabDataDirWithUID))
                {
                    RemoveSlab(db, uniqueID);
                    return false;
                }

                return true;
            }catch(Exception ex){
                // The exception message is written to this file, and the slab is reported as
                // failed.
                File.WriteAllText(@"C:\ssTest\error.txt", ex.Message);
            }

            return false;
        }

        static string ConvertToParam(int index){
            return "@param" + index;
        }

        /// <summary>
        /// Chooses how to import the calibration. A named calibration is inserted by name with no
        /// data, a slab with no calibration ID counts as success, and otherwise the slab's
        /// calibration stream is stored as binary data under its ID.
        /// </summary>
        static bool ImportSlabCalibration(Database db, DiskSlab slab, bool version50 = false)
        {
            if(!string.IsNullOrEmpty(slab.CalibrationName)){
                return ImportSlabCalibrationV1(db, slab);
            }

            if(!slab.CalibrationID.HasValue){
                return true;
            }

            var query = "INSERT INTO [dbo].[Calibrations] (CalibrationID, Name, Data, Inactive, Timestamp) VALUES ('{0}', 'imported', @data, 1, '{1}')";
            query = string.Format(query, slab.CalibrationID, DateTime.Now);

            try{
                var data = slab.GetCalibrationStream();
                using(var inputStream = data){
                    using(var connection = new SqlConnection(db.ConnectionString))
                    {
                        connection.Open();
                        using(var cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = query;
                            cmd.Parameters.Add(new SqlParameter("@data", SqlDbType.Binary, inputStream.ToArray().Length){Value = inputStream.ToArray()});
                            // Succeeds only when exactly one row was inserted. Any exception
                            // counts as failure.
                            return (cmd.ExecuteNonQuery() == 1);
                        }
                    }
                }
            }catch(Exception){
                return false;
            }
        }

        static bool ImportSlabCalibrationV1(Database db, DiskSlab slab)
        {
            // The name-only calibration gets a new ID each time, not the slab's CalibrationID.
            var query = "INSERT INTO [dbo].[Calibrations] (CalibrationID, Name, Data, Inactive, Timestamp, Photostation) VALUES ('{0}', @name, NULL, 1, '{1}', '')";
            query = string.Format(query, Guid.NewGuid(), DateTime.Now);

            try{
                using(var connection = new SqlConnection(db.ConnectionString))
                {
                    connection.Open();
                    using(var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@name", (object)slab.CalibrationName ?? DBNull.Value);
                        return (cmd.ExecuteNonQuery() == 1);
                    }
                }
            }catch{
                return false;
            }
        }

        /// <summary>
        /// When a name is given, the lookup is by name. If that query throws, the lookup falls back
        /// to the ID. With no usable ID the result is true, so nothing gets imported; an error
        /// during the ID query gives false.
        /// </summary>
        static bool CalibrationExists(Database db, Guid? calibrationUID, string calibrationName)
        {
            if(calibrationName != null)
            {
                var nameQuery = "SELECT CalibrationID FROM [dbo].[Calibrations] WHERE Name=@name";
                try
                {
                    using (var connection = new SqlConnection(db.ConnectionString))
                    {
                        connection.Open();
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.CommandText = nameQuery;
                            cmd.Parameters.AddWithValue("@name", calibrationName);
                            using (var result = cmd.ExecuteReader())
                            {
                                return result.HasRows;
                            }
                        }
                    }
                }catch{ }
            }

            if(calibrationUID == null || calibrationUID == Guid.Empty)
            {
                return true;
            }

            var query = $"SELECT CalibrationID FROM [dbo].[Calibrations] WHERE CalibrationID='{calibrationUID}'";
            try{
                using(var connection = new SqlConnection(db.ConnectionString))
                {
                    connection.Open();
                    using(var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = query;
                        using (var result = cmd.ExecuteReader())
                        {
                            return result.HasRows;
                        }
                    }
                }
            }catch{ }

            return false;
        }
    }
}
