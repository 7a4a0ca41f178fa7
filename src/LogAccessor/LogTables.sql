-- The log tables that LogAccessor bulk-copies into (Constant.LOG_TABLES), one column a line.

CREATE TABLE dbo.TBL_AEGIS_BM_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ProcessName nvarchar(260) NULL,
    PolicyID int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_AEGIS_DAC_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    DeviceName nvarchar(128) NULL,
    Permission int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_BACKUP_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    FileName nvarchar(260) NULL,
    BackupPath nvarchar(260) NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_CCCA_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    CallbackAddress nvarchar(256) NULL,
    RiskLevel smallint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_CFW_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    RemoteAddress nvarchar(64) NULL,
    RemotePort int NULL,
    Direction smallint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_DLP_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    RuleName nvarchar(128) NULL,
    Channel int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_NCIE_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ProcessName nvarchar(260) NULL,
    RemoteAddress nvarchar(64) NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_RESTORE_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    FileName nvarchar(260) NULL,
    Result int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_SPECIAL_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    EventName nvarchar(128) NULL,
    EventType int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_SPYWARE_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    SpywareName nvarchar(128) NULL,
    ActionResult int NULL,
    ScanType smallint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_SPYWARE_ITEM (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    SpywareName nvarchar(128) NULL,
    ItemPath nvarchar(260) NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_SPYWARE_COUNT (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    SpywareName nvarchar(128) NULL,
    DetectCount bigint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_URLFILTERING_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    URL nvarchar(512) NULL,
    Category int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_VIRUS_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    VirusName nvarchar(128) NULL,
    FileName nvarchar(260) NULL,
    ActionResult int NULL,
    ScanType smallint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_SCAN_OP_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ScanType smallint NULL,
    FilesScanned bigint NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_TRENDX_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ThreatName nvarchar(128) NULL,
    Probability int NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_TRENDX_LOG_DETAILED (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ThreatName nvarchar(128) NULL,
    Detail nvarchar(1024) NULL,
    LogTime datetime NULL
);

CREATE TABLE dbo.TBL_RANSOMWARE_LOG (
    LogID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientGUID uniqueidentifier NULL,
    ComputerName nvarchar(64) NULL,
    ProcessName nvarchar(260) NULL,
    BlockedFiles int NULL,
    LogTime datetime NULL
);
