-- Part of the SQL Server stand-in (tests only): a slab database at version 50, where a slab's
-- slabtributes, custom slabtributes and usable areas have tables of their own.
CREATE TABLE [dbo].[SlabtributeDefinitions] ([DefinitionID] uniqueidentifier NOT NULL, [Name] nvarchar(64) NOT NULL, [Type] nvarchar(32) NOT NULL,
    [Internal] bit NOT NULL, [ReadOnly] bit NOT NULL, [Custom] bit NOT NULL);
INSERT INTO [dbo].[SlabtributeDefinitions] VALUES
    ('5d0b8a52-0c01-4d5e-9d1a-000000000001', 'InventoryID', 'nvarchar(32)', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000002', 'SourceID', 'nvarchar(32)', 0, 1, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000003', 'Brand', 'nvarchar(32)', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000004', 'Lot', 'nvarchar(32)', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000005', 'Status', 'nvarchar(32)', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000006', 'Width', 'real', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000007', 'Length', 'real', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000008', 'Thickness', 'real', 0, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-000000000009', 'LocationMarks', 'nvarchar(MAX)', 1, 0, 0),
    ('5d0b8a52-0c01-4d5e-9d1a-00000000000a', 'Notes', 'nvarchar(MAX)', 0, 0, 1);
CREATE TABLE [dbo].[Slabs] ([SlabID] uniqueidentifier NOT NULL PRIMARY KEY, [ParentSlabUID] uniqueidentifier NULL, [Template] bit NOT NULL, [UpdatePresentation] bit NOT NULL);
CREATE TABLE [dbo].[Slabtributes] ([SlabUID] uniqueidentifier NOT NULL PRIMARY KEY, [InventoryID] nvarchar(32) NULL, [SourceID] nvarchar(32) NULL,
    [Brand] nvarchar(32) NULL, [Lot] nvarchar(32) NULL, [Status] nvarchar(32) NULL, [Width] real NULL, [Length] real NULL, [Thickness] real NULL,
    [LocationMarks] nvarchar(max) NULL);
CREATE TABLE [dbo].[CustomSlabtributes] ([SlabUID] uniqueidentifier NOT NULL PRIMARY KEY, [Notes] nvarchar(max) NULL);
CREATE TABLE [dbo].[SlabUsableAreas] ([SlabUsableAreaID] uniqueidentifier NOT NULL PRIMARY KEY, [SlabUID] uniqueidentifier NOT NULL,
    [X] real NULL, [Y] real NULL, [A] real NULL, [B] real NULL, [C] real NULL, [D] real NULL, [Rotation] real NULL);
CREATE TABLE [dbo].[Calibrations] ([CalibrationID] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(64) NULL, [Data] varbinary(max) NULL,
    [Inactive] bit NOT NULL, [Timestamp] datetime NOT NULL);
INSERT INTO StandIn_ExtendedProperties (Name, Value) VALUES ('Version', '50');
