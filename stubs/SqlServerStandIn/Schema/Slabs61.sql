-- Part of the SQL Server stand-in (tests only): a slab database at version 61, where a slab is one
-- row of Slabs, its first usable area included.
CREATE TABLE [dbo].[SlabtributeDefinitions] ([DefinitionID] uniqueidentifier NOT NULL, [Name] nvarchar(64) NOT NULL, [Type] nvarchar(32) NOT NULL,
    [Internal] bit NOT NULL, [ReadOnly] bit NOT NULL, [Custom] bit NOT NULL, [Hierarchy] nvarchar(max) NULL, [Computed] nvarchar(max) NULL);
INSERT INTO [dbo].[SlabtributeDefinitions] VALUES
    ('6d0b8a52-0c01-4d5e-9d1a-000000000001', 'InventoryID', 'nvarchar(32)', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000002', 'SourceID', 'nvarchar(32)', 0, 1, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000003', 'Brand', 'nvarchar(32)', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000004', 'Lot', 'nvarchar(32)', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000005', 'Status', 'nvarchar(32)', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000006', 'Width$Actual', 'real', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000007', 'Length$Actual', 'real', 0, 0, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000008', 'Area$Actual', 'real', 0, 1, 0, NULL, '[Width$Actual] * [Length$Actual]'),
    ('6d0b8a52-0c01-4d5e-9d1a-000000000009', 'Material', 'nvarchar(32)', 0, 0, 0, 'Material	Color', NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-00000000000a', 'ParentSlabUID', 'uniqueidentifier', 1, 1, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-00000000000b', 'CalibrationUID', 'uniqueidentifier', 1, 1, 0, NULL, NULL),
    ('6d0b8a52-0c01-4d5e-9d1a-00000000000c', 'Notes', 'nvarchar(MAX)', 0, 0, 1, NULL, NULL);
CREATE TABLE [dbo].[Slabs] ([SlabID] uniqueidentifier NOT NULL PRIMARY KEY, [ParentSlabUID] uniqueidentifier NULL, [CalibrationUID] uniqueidentifier NULL,
    [InventoryID] nvarchar(32) NULL, [SourceID] nvarchar(32) NULL, [Brand] nvarchar(32) NULL, [Lot] nvarchar(32) NULL, [Status] nvarchar(32) NULL,
    [Width$Actual] real NULL, [Length$Actual] real NULL, [Area$Actual] real NULL, [Material] nvarchar(32) NULL, [Color] nvarchar(32) NULL,
    [Notes] nvarchar(max) NULL, [UsableA] real NULL, [UsableB] real NULL, [UsableC] real NULL, [UsableD] real NULL, [UsableX] real NULL,
    [UsableY] real NULL, [UsableRotation] real NULL);
CREATE TABLE [dbo].[Calibrations] ([CalibrationID] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(64) NULL, [Data] varbinary(max) NULL,
    [Inactive] bit NOT NULL, [Timestamp] datetime NOT NULL, [Photostation] nvarchar(64) NULL);
INSERT INTO StandIn_ExtendedProperties (Name, Value) VALUES ('Version', '61');
