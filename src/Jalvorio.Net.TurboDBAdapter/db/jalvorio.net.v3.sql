-- The empty Jalvorio.Net database (jalvorio.net.v3.tdbd) for the TurboDB stand-in (stubs/Dataweb.TurboDBManaged, SQLite).
-- Columns in the order that the adapters' readers use (SELECT * on Messages and Services).
-- Dates are TEXT as Microsoft.Data.Sqlite writes them (yyyy-MM-dd HH:mm:ss.FFFFFFF), booleans INTEGER 0/1.
-- Remake: rm -f jalvorio.net.v3.tdbd && sqlite3 jalvorio.net.v3.tdbd < jalvorio.net.v3.sql

CREATE TABLE [Data] (
    Id INTEGER PRIMARY KEY,
    Version TEXT,
    DId TEXT,
    TypeId TEXT,
    DLoc TEXT,
    TimeStmp TEXT,
    Operation TEXT,
    Reference TEXT,
    VehicleKBA TEXT,
    CustomerNumber TEXT,
    VehicleRegistration TEXT,
    VehicleIdentification TEXT,
    OrderNumber TEXT,
    Position INTEGER,
    Result TEXT,
    DataLength INTEGER,
    DataType TEXT,
    Data TEXT,
    BlobData BLOB
);

CREATE TABLE [Header] (
    Id INTEGER PRIMARY KEY,
    Version TEXT,
    DId TEXT,
    TypeId TEXT,
    DLoc TEXT,
    DIdReceiver TEXT,
    DLocReceiver TEXT,
    TimeStmp TEXT,
    Operation TEXT,
    Reference TEXT,
    VehicleKBA TEXT,
    CustomerNumber TEXT,
    VehicleRegistration TEXT,
    VehicleIdentification TEXT,
    OrderNumber TEXT,
    Position INTEGER,
    MinPrio INTEGER,
    QueryFlag INTEGER,
    DataId INTEGER
);

CREATE TABLE [Messages] (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Version TEXT,
    DId TEXT,
    DLoc TEXT,
    TimeStmp TEXT,
    Number INTEGER,
    Severity TEXT,
    Text TEXT
);

CREATE TABLE [Services] (
    DId TEXT,
    DLoc TEXT,
    TimeOfLastLogin TEXT,
    TimeOfLastLogout TEXT,
    DPrio INTEGER,
    OutputQuality INTEGER,
    InputQuality INTEGER,
    TimeOfLastRecordSent TEXT,
    IdOfLastRecordSent INTEGER,
    Description TEXT
);

CREATE TABLE [SysInfo] (
    Id INTEGER PRIMARY KEY,
    Schema INTEGER,
    LastPacked TEXT,
    LastOpened TEXT,
    LastClosed TEXT,
    Dirty INTEGER
);

-- Schema 3 = (int)DatabaseSchema.Version3, the schema DataEngine targets; not dirty.
INSERT INTO [SysInfo] (Id, Schema, LastPacked, LastOpened, LastClosed, Dirty)
VALUES (1, 3, '2000-01-01 00:00:00', '2000-01-01 00:00:00', '2000-01-01 00:00:00', 0);
