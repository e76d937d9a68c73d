-- Common databases of the storage service on MariaDB (the stand-in for SQL Server):
-- master, DB_Directory and the sys views that the code reads.
-- Applied by Migrador.installCommonDB through the ScriptApplier, one batch at a time
-- (batches end at lines holding only GO, all on one connection, so USE carries over).
-- Every batch can run again (IF NOT EXISTS, CREATE OR REPLACE): installing twice succeeds.
-- Conventions:
--   * a procedure parameter is named like the SqlParameter of its caller without the @
--     (the executer binds them by name; a parameter the caller does not send gets NULL);
--   * inside a procedure every column is qualified by its table alias, because an
--     unqualified name that equals a parameter means the parameter;
--   * columns read with Field<int> are INT (declared INT variables or small literals:
--     CAST(... AS INT) of a BIGINT stays BIGINT); CHAR(36) columns reach .NET as Guid,
--     VARCHAR(36) as string;
--   * database names come from the directory and are quoted with backticks in prepared
--     statements.

CREATE DATABASE IF NOT EXISTS master;
CREATE DATABASE IF NOT EXISTS DB_Directory;
CREATE DATABASE IF NOT EXISTS sys;
GO

-- == sys views: the SQL Server catalogue names read by the code ==
-- sys.databases: every database; sys.objects: the procedures, functions, tables and
-- views of the current database. Names compare without regard to case.
CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.databases AS
SELECT CAST(s.SCHEMA_NAME AS CHAR(64)) COLLATE utf8mb4_general_ci AS name
FROM information_schema.SCHEMATA s;
GO

CREATE OR REPLACE SQL SECURITY INVOKER VIEW sys.objects AS
SELECT CAST(r.ROUTINE_NAME AS CHAR(64)) COLLATE utf8mb4_general_ci AS name,
       CAST(r.ROUTINE_TYPE AS CHAR(64)) COLLATE utf8mb4_general_ci AS type_desc
FROM information_schema.ROUTINES r
WHERE r.ROUTINE_SCHEMA = DATABASE()
UNION ALL
SELECT CAST(t.TABLE_NAME AS CHAR(64)) COLLATE utf8mb4_general_ci,
       CAST(t.TABLE_TYPE AS CHAR(64)) COLLATE utf8mb4_general_ci
FROM information_schema.TABLES t
WHERE t.TABLE_SCHEMA = DATABASE();
GO

-- == master ==
USE master;
GO

-- Creates the four databases of a company (the ScriptApplier then applies the templates).
-- MaxSizeDBMB / MaxSizeLogDB are SQL Server file limits: MariaDB has none to set.
CREATE OR REPLACE PROCEDURE StoredProcCreateSchema(
    IN GuidCompany VARCHAR(64), IN MaxSizeDBMB INT, IN MaxSizeLogDB INT)
BEGIN
    DECLARE g VARCHAR(64) DEFAULT LOWER(TRIM(GuidCompany));
    IF g IS NULL OR g NOT REGEXP '^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$' THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'StoredProcCreateSchema: GuidCompany is not a GUID';
    END IF;
    FOR i IN 1..4 DO
        SET @createSchemaSql = CONCAT('CREATE DATABASE IF NOT EXISTS `',
            ELT(i, 'document', 'document', 'other', 'other'), '_', g, '_',
            ELT(i, 'metadata', 'content', 'metadata', 'content'), '`');
        PREPARE createSchema FROM @createSchemaSql;
        EXECUTE createSchema;
        DEALLOCATE PREPARE createSchema;
    END FOR;
END
GO

-- == DB_Directory ==
USE DB_Directory;
GO

-- The directory of companies: one row per company with the names of its four databases
-- (what IndexMetadata_Ins receives).
CREATE TABLE IF NOT EXISTS IndexMetadata (
    GuidCompany VARCHAR(36) NOT NULL PRIMARY KEY,
    Version VARCHAR(50) NULL,
    NombreEmpresa VARCHAR(250) NULL,
    Alias VARCHAR(250) NULL,
    RFC VARCHAR(20) NULL,
    DB_DocumentsMetadata VARCHAR(64) NOT NULL,
    DB_DocumentsContent VARCHAR(64) NOT NULL,
    DB_OthersMetadata VARCHAR(64) NOT NULL,
    DB_OthersContent VARCHAR(64) NOT NULL,
    Syncronized DATETIME NULL,
    Accesibility VARCHAR(20) NULL,
    TimeStamp DATETIME NULL,
    CompanyPath VARCHAR(500) NULL
);
GO

-- Progress of a running process, one row per process guid (GuidControl).
-- ID_Process: 5 unzip of a backup, 7 schema update, 8 tuning.
CREATE TABLE IF NOT EXISTS tb_ProcessMonitor (
    GuidControl VARCHAR(36) NOT NULL PRIMARY KEY,
    GuidCompany VARCHAR(36) NOT NULL,
    ID_Process INT NOT NULL,
    Percentage INT NOT NULL DEFAULT 0,
    TotalExtracted BIGINT NOT NULL DEFAULT 0,
    TotalDocs BIGINT NOT NULL DEFAULT 0,
    ProcessDescription VARCHAR(500) NULL,
    StatusProcess VARCHAR(50) NULL,
    Started DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    KEY ix_ProcessMonitor_Company (GuidCompany, ID_Process)
);
GO

-- Header of each run of a process of a company (migration log and its files).
-- GuidControl is CHAR(36): callers read it with Field<Guid>.
CREATE TABLE IF NOT EXISTS tb_ProcessControl (
    GuidControl CHAR(36) NOT NULL PRIMARY KEY,
    GuidCompany VARCHAR(36) NOT NULL,
    ProcessType INT NOT NULL,
    FechaHoraInicio DATETIME NOT NULL,
    FechaHoraTermino DATETIME NULL,
    Alias VARCHAR(250) NULL,
    RFC VARCHAR(20) NULL,
    LogName VARCHAR(500) NULL,
    JSONName VARCHAR(500) NULL,
    KEY ix_ProcessControl_Company (GuidCompany, ProcessType)
);
GO

-- Schema versions. tb_TemplateVersion: the current version of each company template
-- (4 = DocumentMetadata, 5 = Content); raise it here when a template changes.
-- tb_DataBaseVersion: the version each company database was last brought to (written by
-- the ScriptApplier through spSetDataBaseVersion).
CREATE TABLE IF NOT EXISTS tb_TemplateVersion (
    IdTemplate INT NOT NULL PRIMARY KEY,
    DataBaseType VARCHAR(50) NOT NULL UNIQUE,
    CurrentVersion DECIMAL(6,2) NOT NULL
);
GO

INSERT INTO tb_TemplateVersion (IdTemplate, DataBaseType, CurrentVersion)
VALUES (4, 'DocumentMetadata', 1.00), (5, 'Content', 1.00)
ON DUPLICATE KEY UPDATE DataBaseType = VALUES(DataBaseType), CurrentVersion = VALUES(CurrentVersion);
GO

CREATE TABLE IF NOT EXISTS tb_DataBaseVersion (
    DatabaseName VARCHAR(64) NOT NULL PRIMARY KEY,
    IdTemplate INT NOT NULL,
    Version DECIMAL(6,2) NOT NULL,
    LastUpdate DATETIME NOT NULL
);
GO

-- Records that a database now has the current version of a template, in the directory and
-- in the database itself (its SchemaVersion table). Templates without a version are ignored.
CREATE OR REPLACE PROCEDURE spSetDataBaseVersion(IN DatabaseName VARCHAR(64), IN Template VARCHAR(50))
BEGIN
    DECLARE v DECIMAL(6,2);
    DECLARE id INT;
    SELECT t.CurrentVersion, t.IdTemplate INTO v, id FROM tb_TemplateVersion t WHERE t.DataBaseType = Template;
    IF id IS NOT NULL THEN
        INSERT INTO tb_DataBaseVersion (DatabaseName, IdTemplate, Version, LastUpdate)
        VALUES (LOWER(DatabaseName), id, v, UTC_TIMESTAMP())
        ON DUPLICATE KEY UPDATE IdTemplate = VALUES(IdTemplate), Version = VALUES(Version), LastUpdate = VALUES(LastUpdate);
        SET @setVersionSql = CONCAT('INSERT INTO `', REPLACE(DatabaseName, '`', '``'), '`.SchemaVersion (Template, Version, Applied) ',
            'VALUES (?, ?, UTC_TIMESTAMP()) ON DUPLICATE KEY UPDATE Version = VALUES(Version), Applied = VALUES(Applied)');
        PREPARE setVersion FROM @setVersionSql;
        EXECUTE setVersion USING Template, v;
        DEALLOCATE PREPARE setVersion;
    END IF;
END
GO

-- A row when the company is registered in the directory; no row otherwise.
CREATE OR REPLACE PROCEDURE ValidateDatabases(IN GuidCompany VARCHAR(64))
BEGIN
    SELECT i.GuidCompany, i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent
    FROM IndexMetadata i
    WHERE i.GuidCompany = TRIM(GuidCompany);
END
GO

-- The four databases of a company.
CREATE OR REPLACE PROCEDURE spGetDD(IN pGuid VARCHAR(64))
BEGIN
    SELECT i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent
    FROM IndexMetadata i
    WHERE i.GuidCompany = TRIM(pGuid);
END
GO

-- Result 1: the company keeps its documents in SQL (it has a directory row); 0 otherwise.
CREATE OR REPLACE PROCEDURE spGetCurrentStorage(IN GuidCompany VARCHAR(64))
BEGIN
    SELECT CASE WHEN EXISTS (SELECT 1 FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)) THEN 1 ELSE 0 END AS Result;
END
GO

-- Registers a company (again: an existing row is replaced).
CREATE OR REPLACE PROCEDURE IndexMetadata_Ins(
    IN GuidCompany VARCHAR(64), IN Version VARCHAR(50), IN NombreEmpresa VARCHAR(250),
    IN Alias VARCHAR(250), IN RFC VARCHAR(20),
    IN DB_DocumentsMetadata VARCHAR(64), IN DB_DocumentsContent VARCHAR(64),
    IN DB_OthersMetadata VARCHAR(64), IN DB_OthersContent VARCHAR(64),
    IN Syncronized DATETIME, IN Accesibility VARCHAR(20), IN TimeStamp DATETIME,
    IN CompanyPath VARCHAR(500))
BEGIN
    INSERT INTO IndexMetadata (GuidCompany, Version, NombreEmpresa, Alias, RFC,
        DB_DocumentsMetadata, DB_DocumentsContent, DB_OthersMetadata, DB_OthersContent,
        Syncronized, Accesibility, TimeStamp, CompanyPath)
    VALUES (LOWER(TRIM(GuidCompany)), Version, NombreEmpresa, Alias, RFC,
        LOWER(DB_DocumentsMetadata), LOWER(DB_DocumentsContent), LOWER(DB_OthersMetadata), LOWER(DB_OthersContent),
        Syncronized, Accesibility, TimeStamp, CompanyPath)
    ON DUPLICATE KEY UPDATE Version = VALUES(Version), NombreEmpresa = VALUES(NombreEmpresa),
        Alias = VALUES(Alias), RFC = VALUES(RFC),
        DB_DocumentsMetadata = VALUES(DB_DocumentsMetadata), DB_DocumentsContent = VALUES(DB_DocumentsContent),
        DB_OthersMetadata = VALUES(DB_OthersMetadata), DB_OthersContent = VALUES(DB_OthersContent),
        Syncronized = VALUES(Syncronized), Accesibility = VALUES(Accesibility),
        TimeStamp = VALUES(TimeStamp), CompanyPath = VALUES(CompanyPath);
END
GO

-- Deletes a company: drops its four databases, then its versions and its directory row.
CREATE OR REPLACE PROCEDURE Index_Delete(IN GuidCompany VARCHAR(64))
BEGIN
    DECLARE dm, dc, om, oc VARCHAR(64);
    SELECT i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent
    INTO dm, dc, om, oc
    FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany);
    FOR k IN 1..4 DO
        IF ELT(k, dm, dc, om, oc) <> '' THEN
            SET @dropSchemaSql = CONCAT('DROP DATABASE IF EXISTS `', REPLACE(ELT(k, dm, dc, om, oc), '`', '``'), '`');
            PREPARE dropSchema FROM @dropSchemaSql;
            EXECUTE dropSchema;
            DEALLOCATE PREPARE dropSchema;
        END IF;
    END FOR;
    DELETE v FROM tb_DataBaseVersion v WHERE v.DatabaseName IN (dm, dc, om, oc);
    DELETE i FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany);
END
GO

-- The directory row of a company. ExistData is accepted and not used.
CREATE OR REPLACE PROCEDURE CompanyInfo(IN pGuid VARCHAR(64), IN ExistData INT)
BEGIN
    SELECT i.GuidCompany, i.NombreEmpresa, i.Alias, i.RFC, i.Version,
           i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent, i.TimeStamp
    FROM IndexMetadata i
    WHERE i.GuidCompany = TRIM(pGuid);
END
GO

-- One row per company database: the company's version, the server version, when the
-- engine last started, the database and its size (data and indexes, in MB).
CREATE OR REPLACE PROCEDURE spGetDatabaseInfo(IN GuidCompany VARCHAR(64))
BEGIN
    SELECT c.Version,
           VERSION() AS ProductVersion,
           (SELECT NOW() - INTERVAL g.VARIABLE_VALUE SECOND FROM information_schema.GLOBAL_STATUS g
            WHERE g.VARIABLE_NAME = 'UPTIME') AS LastUpdate,
           c.`DataBase`,
           CONCAT(CAST(ROUND(COALESCE(SUM(t.DATA_LENGTH + t.INDEX_LENGTH), 0) / 1048576, 2) AS CHAR), ' MB') AS Size
    FROM (SELECT 1 AS Ord, i.Version, i.DB_DocumentsMetadata AS `DataBase` FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 2, i.Version, i.DB_DocumentsContent FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 3, i.Version, i.DB_OthersMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 4, i.Version, i.DB_OthersContent FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)) c
    LEFT JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = c.`DataBase`
    GROUP BY c.Ord, c.Version, c.`DataBase`
    ORDER BY c.Ord;
END
GO

-- Writes the progress of a process (one row per GuidControl).
CREATE OR REPLACE PROCEDURE spProcessMonitor(
    IN GuidCompany VARCHAR(64), IN GuidControl VARCHAR(64), IN Percentage DOUBLE, IN ID_Process INT,
    IN ProcessDescription VARCHAR(500), IN StatusProcess VARCHAR(50))
BEGIN
    INSERT INTO tb_ProcessMonitor (GuidControl, GuidCompany, ID_Process, Percentage,
        ProcessDescription, StatusProcess, Started, LastUpdate)
    VALUES (TRIM(GuidControl), TRIM(GuidCompany), ID_Process, ROUND(COALESCE(Percentage, 0)),
        ProcessDescription, StatusProcess, UTC_TIMESTAMP(), UTC_TIMESTAMP())
    ON DUPLICATE KEY UPDATE GuidCompany = VALUES(GuidCompany), ID_Process = VALUES(ID_Process),
        Percentage = VALUES(Percentage), ProcessDescription = VALUES(ProcessDescription),
        StatusProcess = VALUES(StatusProcess), LastUpdate = VALUES(LastUpdate);
END
GO

-- Deletes the progress rows of a company's earlier runs of a process.
CREATE OR REPLACE PROCEDURE spDelProcessControl(IN GuidCompany VARCHAR(64), IN ProcessID INT)
BEGIN
    DELETE m FROM tb_ProcessMonitor m WHERE m.GuidCompany = TRIM(GuidCompany) AND m.ID_Process = ProcessID;
END
GO

-- The progress of a process as whole numbers; a Description row when it is unknown.
CREATE OR REPLACE PROCEDURE spGetProcessMonitorInt(IN GuidControl VARCHAR(64))
BEGIN
    IF EXISTS (SELECT 1 FROM tb_ProcessMonitor m WHERE m.GuidControl = TRIM(GuidControl)) THEN
        SELECT m.Percentage AS Avance, m.TotalExtracted, m.TotalDocs, m.StatusProcess
        FROM tb_ProcessMonitor m WHERE m.GuidControl = TRIM(GuidControl);
    ELSE
        SELECT 'No hay avance registrado para el proceso' AS Description;
    END IF;
END
GO

-- The current version of each company template.
CREATE OR REPLACE PROCEDURE spGetCurrentVersionSc()
BEGIN
    SELECT t.DataBaseType, t.CurrentVersion FROM tb_TemplateVersion t ORDER BY t.IdTemplate;
END
GO

-- The template and version of each database of a company (0 when never recorded).
CREATE OR REPLACE PROCEDURE spGetDataBaseVersionForBackup(IN GuidCompany VARCHAR(64))
BEGIN
    SELECT d.IdTemplate, d.DatabaseName, COALESCE(v.Version, 0.00) AS Version
    FROM (SELECT 1 AS Ord, 4 AS IdTemplate, i.DB_DocumentsMetadata AS DatabaseName FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 2, 4, i.DB_OthersMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 3, 5, i.DB_DocumentsContent FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)
          UNION ALL SELECT 4, 5, i.DB_OthersContent FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany)) d
    LEFT JOIN tb_DataBaseVersion v ON v.DatabaseName = d.DatabaseName
    ORDER BY d.Ord;
END
GO

-- The maintenance need of a company's databases: the space that OPTIMIZE would give back
-- against the space their tables take (information_schema.TABLES). Reclaimable space is the
-- tablespaces' free space (data_free) plus the pages that the indexes hold but no longer use
-- for rows (persistent statistics, mysql.innodb_index_stats: size - n_leaf_pages), which is
-- where InnoDB keeps the room left by deleted rows.
-- Result 1 Normal: under 16 MB or under 10 % reclaimable; 2 Warning: under 25 %;
-- 3 Critical: more; 0 when it cannot be validated (unknown company or a database missing).
CREATE OR REPLACE PROCEDURE spTunningGetCompanyStorageState(IN GuidCompany VARCHAR(64))
BEGIN
    DECLARE state INT DEFAULT 0;
    DECLARE dbCount INT DEFAULT 0;
    DECLARE allocatedBytes, freeBytes, unusedPages BIGINT DEFAULT 0;
    SELECT COUNT(*) INTO dbCount
    FROM IndexMetadata i
    JOIN information_schema.SCHEMATA s
      ON s.SCHEMA_NAME IN (i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent)
    WHERE i.GuidCompany = TRIM(GuidCompany);
    SELECT COALESCE(SUM(t.DATA_LENGTH + t.INDEX_LENGTH + t.DATA_FREE), 0), COALESCE(SUM(t.DATA_FREE), 0)
    INTO allocatedBytes, freeBytes
    FROM IndexMetadata i
    JOIN information_schema.TABLES t
      ON t.TABLE_SCHEMA IN (i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent)
     AND t.TABLE_TYPE = 'BASE TABLE'
    WHERE i.GuidCompany = TRIM(GuidCompany);
    SELECT COALESCE(SUM(CASE WHEN x.stat_name = 'size' THEN x.stat_value ELSE -x.stat_value END), 0)
    INTO unusedPages
    FROM IndexMetadata i
    JOIN mysql.innodb_index_stats x
      ON x.database_name IN (i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent)
     AND x.stat_name IN ('size', 'n_leaf_pages')
    WHERE i.GuidCompany = TRIM(GuidCompany);
    SET freeBytes = freeBytes + GREATEST(unusedPages, 0) * @@innodb_page_size;
    IF dbCount = 4 THEN
        SET state = CASE WHEN freeBytes < 16777216 OR freeBytes < allocatedBytes * 0.10 THEN 1
                         WHEN freeBytes < allocatedBytes * 0.25 THEN 2
                         ELSE 3 END;
    END IF;
    SELECT state AS Result, allocatedBytes AS DataSize, freeBytes AS FreeSpace;
END
GO

-- Maintenance of a company's databases: OPTIMIZE (rebuild and analyze) each of their
-- tables, the progress written under GuidProcess (ID_Process 8, StatusProcess Tunning).
CREATE OR REPLACE PROCEDURE spTunningApplyActions(IN GuidCompany VARCHAR(64), IN GuidProcess VARCHAR(64))
BEGIN
    DECLARE total, done INT DEFAULT 0;
    SELECT COUNT(*) INTO total
    FROM IndexMetadata i
    JOIN information_schema.TABLES t
      ON t.TABLE_SCHEMA IN (i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent)
     AND t.TABLE_TYPE = 'BASE TABLE'
    WHERE i.GuidCompany = TRIM(GuidCompany);
    CALL spProcessMonitor(GuidCompany, GuidProcess, 0, 8, 'Mantenimiento de las bases de datos', 'Tunning');
    FOR tbl IN (SELECT t.TABLE_SCHEMA AS SchemaName, t.TABLE_NAME AS TableName
                FROM IndexMetadata i
                JOIN information_schema.TABLES t
                  ON t.TABLE_SCHEMA IN (i.DB_DocumentsMetadata, i.DB_DocumentsContent, i.DB_OthersMetadata, i.DB_OthersContent)
                 AND t.TABLE_TYPE = 'BASE TABLE'
                WHERE i.GuidCompany = TRIM(GuidCompany)
                ORDER BY t.TABLE_SCHEMA, t.TABLE_NAME) DO
        SET @tunningSql = CONCAT('OPTIMIZE TABLE `', REPLACE(tbl.SchemaName, '`', '``'), '`.`', REPLACE(tbl.TableName, '`', '``'), '`');
        PREPARE tunning FROM @tunningSql;
        EXECUTE tunning;
        DEALLOCATE PREPARE tunning;
        SET done = done + 1;
        CALL spProcessMonitor(GuidCompany, GuidProcess, done * 100 / total, 8, 'Mantenimiento de las bases de datos', 'Tunning');
    END FOR;
    CALL spProcessMonitor(GuidCompany, GuidProcess, 100, 8, 'Mantenimiento de las bases de datos', 'Tunning');
END
GO

-- == Documents (issue 4) ==
-- The document types stored for a company (column TYPE): the distinct Type of the Documents
-- of its two metadata databases. No row for an unknown company.
CREATE OR REPLACE PROCEDURE spGetTypeDocuments(IN GuidCompany VARCHAR(64))
BEGIN
    DECLARE dm VARCHAR(64) DEFAULT (SELECT i.DB_DocumentsMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany));
    DECLARE om VARCHAR(64) DEFAULT (SELECT i.DB_OthersMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany));
    IF dm IS NULL THEN
        SELECT CAST(NULL AS CHAR(64)) AS TYPE FROM DUAL WHERE 1 = 0;
    ELSE
        SET @typeDocumentsSql = CONCAT('SELECT d.Type AS TYPE FROM `', REPLACE(dm, '`', '``'), '`.Documents d ',
            'UNION SELECT d.Type FROM `', REPLACE(om, '`', '``'), '`.Documents d ORDER BY 1');
        PREPARE typeDocuments FROM @typeDocumentsSql;
        EXECUTE typeDocuments;
        DEALLOCATE PREPARE typeDocuments;
    END IF;
END
GO

-- == Migration log (issue 7) ==

-- == Merge (issue 8) ==
