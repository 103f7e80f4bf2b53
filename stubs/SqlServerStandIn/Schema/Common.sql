-- Part of the SQL Server stand-in (tests only): what the main slab application keeps in every slab
-- database, at any version: states, inventory numbers, calibrations and the stored procedures.
CREATE TABLE [dbo].[States] ([State] nvarchar(32) NOT NULL, [Target] nvarchar(32) NOT NULL, [Ordinal] int NOT NULL);
INSERT INTO [dbo].[States] VALUES ('In stock', 'Slab', -1), ('Sold', 'Slab', 1);
CREATE TABLE [dbo].[InventoryIDs] ([NextID] bigint NOT NULL, [CommittedID] nvarchar(32) NULL);
INSERT INTO [dbo].[InventoryIDs] VALUES (1000, NULL);
INSERT INTO StandIn_Procedures VALUES ('GetExtendedProperty', 'SELECT Value FROM StandIn_ExtendedProperties WHERE Name = @property AND Level0Type IS NULL');
INSERT INTO StandIn_Procedures VALUES ('CreateInventoryID', 'UPDATE [dbo].[InventoryIDs] SET NextID = NextID + 1; SELECT CAST(NextID - 1 AS TEXT) AS newInventoryID FROM [dbo].[InventoryIDs]');
INSERT INTO StandIn_Procedures VALUES ('CommitInventoryID', 'UPDATE [dbo].[InventoryIDs] SET CommittedID = @id');
INSERT INTO StandIn_ExtendedProperties (Name, Value) VALUES ('IncrementInventoryIDDisabled', 'False');
