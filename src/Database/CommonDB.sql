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
VALUES (4, 'DocumentMetadata', 1.01), (5, 'Content', 1.00)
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
-- The runs of the migration of a company's Lucene index (the Migrador stand-in), ProcessType 3
-- (DSLCommon.ProcessType.Migration):
--   * tb_ProcessControl: the header of each run (written by spMigradorStart, FechaHoraTermino by
--     spMigradorEnd; LogName and JSONName once the text log and the duplicates report exist);
--   * tb_ProcessMonitor: its progress (ID_Process 3, StatusProcess Migrate), read by GetPercentage;
--   * MigradorLog: one row per file of the index: Converted 1, or 0 with the reason; GuidDocument
--     is the stored document, or 00000000-0000-0000-0000-000000000000 for a file that did not
--     become one; IsVr 1 marks a validation acknowledgement (acuse de validación), listed apart and
--     not converted (the stand-in migrator meets none). SPCLEARPROCESSLOG deletes a run's rows once
--     its text log is written;
--   * MigradorResumen: the totals of each run (they outlive the log rows);
--   * MigradorDuplicados: the files not converted because a stored document has their UUID, until
--     the JSON report is written. Read with Field<Guid>, so its guid columns are CHAR(36).
CREATE TABLE IF NOT EXISTS MigradorLog (
    IdLog BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    GuidProcess VARCHAR(36) NOT NULL,
    GuidDocument VARCHAR(36) NOT NULL,
    FileName VARCHAR(1000) NOT NULL,
    Converted INT NOT NULL,
    IsVr INT NOT NULL DEFAULT 0,
    ErrorMessage VARCHAR(2000) NULL,
    FechaHora DATETIME NOT NULL,
    KEY ix_MigradorLog_Process (GuidProcess)
);
GO

CREATE TABLE IF NOT EXISTS MigradorResumen (
    GuidProcess VARCHAR(36) NOT NULL PRIMARY KEY,
    TotalFiles INT NOT NULL,
    Todos INT NOT NULL DEFAULT 0,
    Buenos INT NOT NULL DEFAULT 0,
    Errores INT NOT NULL DEFAULT 0
);
GO

CREATE TABLE IF NOT EXISTS MigradorDuplicados (
    IdDuplicado BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    GuidProcess VARCHAR(36) NOT NULL,
    ProcessType INT NOT NULL,
    GuidDocumentDuplicado CHAR(36) NOT NULL,
    GuidDocumentInDB CHAR(36) NOT NULL,
    UUID CHAR(36) NOT NULL,
    KEY ix_MigradorDuplicados_Process (GuidProcess, ProcessType)
);
GO

-- Starts a run: its header, its totals and its progress (0 %).
CREATE OR REPLACE PROCEDURE spMigradorStart(
    IN GuidControl VARCHAR(64), IN GuidCompany VARCHAR(64), IN ProcessType INT,
    IN RFC VARCHAR(20), IN Alias VARCHAR(250), IN TotalFiles INT)
BEGIN
    INSERT INTO tb_ProcessControl (GuidControl, GuidCompany, ProcessType, FechaHoraInicio, Alias, RFC)
    VALUES (LOWER(TRIM(GuidControl)), LOWER(TRIM(GuidCompany)), ProcessType, NOW(), Alias, RFC);
    INSERT INTO MigradorResumen (GuidProcess, TotalFiles) VALUES (LOWER(TRIM(GuidControl)), TotalFiles);
    INSERT INTO tb_ProcessMonitor (GuidControl, GuidCompany, ID_Process, Percentage, TotalExtracted, TotalDocs,
        ProcessDescription, StatusProcess, Started, LastUpdate)
    VALUES (LOWER(TRIM(GuidControl)), LOWER(TRIM(GuidCompany)), 3, 0, 0, TotalFiles,
        'Migración del índice a SQL', 'Migrate', UTC_TIMESTAMP(), UTC_TIMESTAMP());
END
GO

-- Logs one file of a run and counts it in the totals and the progress (which stays under 100 %
-- until the run ends).
CREATE OR REPLACE PROCEDURE spMigradorLog(
    IN GuidProcess VARCHAR(64), IN FileName VARCHAR(1000), IN GuidDocument VARCHAR(36),
    IN Converted INT, IN ErrorMessage VARCHAR(2000))
BEGIN
    DECLARE g VARCHAR(36) DEFAULT LOWER(TRIM(GuidProcess));
    INSERT INTO MigradorLog (GuidProcess, GuidDocument, FileName, Converted, ErrorMessage, FechaHora)
    VALUES (g, GuidDocument, FileName, Converted, ErrorMessage, NOW());
    UPDATE MigradorResumen r
    SET r.Todos = r.Todos + 1, r.Buenos = r.Buenos + IF(Converted = 1, 1, 0), r.Errores = r.Errores + IF(Converted = 1, 0, 1)
    WHERE r.GuidProcess = g;
    UPDATE tb_ProcessMonitor m JOIN MigradorResumen r ON r.GuidProcess = m.GuidControl
    SET m.TotalExtracted = r.Todos, m.Percentage = LEAST(99, FLOOR(r.Todos * 100 / GREATEST(r.TotalFiles, 1))),
        m.LastUpdate = UTC_TIMESTAMP()
    WHERE m.GuidControl = g;
END
GO

-- Records a file whose UUID a stored document already has.
CREATE OR REPLACE PROCEDURE spMigradorDuplicado(
    IN GuidProcess VARCHAR(64), IN GuidDocumentDuplicado VARCHAR(36), IN GuidDocumentInDB VARCHAR(36), IN UUID VARCHAR(36))
BEGIN
    INSERT INTO MigradorDuplicados (GuidProcess, ProcessType, GuidDocumentDuplicado, GuidDocumentInDB, UUID)
    SELECT p.GuidControl, p.ProcessType, LOWER(GuidDocumentDuplicado), LOWER(GuidDocumentInDB), LOWER(UUID)
    FROM tb_ProcessControl p WHERE p.GuidControl = LOWER(TRIM(GuidProcess));
END
GO

-- Ends a run: its end time and its progress (100 %, or as far as it got when cancelled).
CREATE OR REPLACE PROCEDURE spMigradorEnd(IN GuidControl VARCHAR(64), IN Cancelled INT)
BEGIN
    UPDATE tb_ProcessControl p SET p.FechaHoraTermino = NOW() WHERE p.GuidControl = LOWER(TRIM(GuidControl));
    UPDATE tb_ProcessMonitor m
    SET m.Percentage = IF(Cancelled = 1, m.Percentage, 100),
        m.StatusProcess = IF(Cancelled = 1, 'Migración cancelada', 'Migrate'), m.LastUpdate = UTC_TIMESTAMP()
    WHERE m.GuidControl = LOWER(TRIM(GuidControl));
END
GO

-- The header of the company's last finished run of a process type (no row when there is none).
CREATE OR REPLACE PROCEDURE SPGETHEADERMIGRATIONLOG(IN ProcessType INT, IN GuidCompanyParam VARCHAR(64))
BEGIN
    SELECT p.FechaHoraInicio, p.FechaHoraTermino, p.Alias, p.GuidControl, p.RFC, p.LogName, p.JSONName
    FROM tb_ProcessControl p
    WHERE p.GuidCompany = LOWER(TRIM(GuidCompanyParam)) AND p.ProcessType = ProcessType
      AND p.FechaHoraTermino IS NOT NULL
    ORDER BY p.FechaHoraInicio DESC, p.FechaHoraTermino DESC
    LIMIT 1;
END
GO

-- The log rows of a run: with IsVr NULL the files that were not converted, with IsVr 1 the
-- validation acknowledgements.
CREATE OR REPLACE PROCEDURE SPGETMIGRADORLOG(IN GuidProcess VARCHAR(64), IN IsVr BIGINT)
BEGIN
    SELECT l.GuidDocument, l.FileName, l.ErrorMessage
    FROM MigradorLog l
    WHERE l.GuidProcess = LOWER(TRIM(GuidProcess)) AND l.IsVr = COALESCE(IsVr, 0)
      AND (IsVr = 1 OR l.Converted = 0)
    ORDER BY l.IdLog;
END
GO

-- The totals of a run of the company (zeros when there is none): converted, read, not converted.
CREATE OR REPLACE PROCEDURE SPGETRESUMEN(IN GuidProcess VARCHAR(64), IN GuidEmpresa VARCHAR(64))
BEGIN
    SELECT COALESCE(MAX(r.Buenos), 0) AS Buenos, COALESCE(MAX(r.Todos), 0) AS Todos, COALESCE(MAX(r.Errores), 0) AS Errores
    FROM MigradorResumen r JOIN tb_ProcessControl p ON p.GuidControl = r.GuidProcess
    WHERE r.GuidProcess = LOWER(TRIM(GuidProcess)) AND p.GuidCompany = LOWER(TRIM(GuidEmpresa));
END
GO

CREATE OR REPLACE PROCEDURE spGetSummary(IN GuidProcess VARCHAR(64), IN GuidEmpresa VARCHAR(64))
BEGIN
    CALL SPGETRESUMEN(GuidProcess, GuidEmpresa);
END
GO

-- The company's stored documents per type (both metadata databases); no row for an unknown
-- company.
CREATE OR REPLACE PROCEDURE spCountDocByType(IN GuidCompany VARCHAR(64))
BEGIN
    DECLARE dm VARCHAR(64) DEFAULT (SELECT i.DB_DocumentsMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany));
    DECLARE om VARCHAR(64) DEFAULT (SELECT i.DB_OthersMetadata FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompany));
    IF dm IS NULL THEN
        SELECT CAST(NULL AS CHAR(64)) AS DocType, 0 AS NumDocs FROM DUAL WHERE 1 = 0;
    ELSE
        SET @countDocByTypeSql = CONCAT('SELECT x.Type AS DocType, COUNT(*) AS NumDocs FROM (',
            'SELECT d.Type FROM `', REPLACE(dm, '`', '``'), '`.Documents d UNION ALL ',
            'SELECT d.Type FROM `', REPLACE(om, '`', '``'), '`.Documents d) x GROUP BY x.Type ORDER BY x.Type');
        PREPARE countDocByType FROM @countDocByTypeSql;
        EXECUTE countDocByType;
        DEALLOCATE PREPARE countDocByType;
    END IF;
END
GO

-- Stores the full path of a run's text log in its header.
CREATE OR REPLACE PROCEDURE SPSETLOGNAME(IN GuidControl VARCHAR(64), IN LogName VARCHAR(500))
BEGIN
    UPDATE tb_ProcessControl p SET p.LogName = LogName WHERE p.GuidControl = LOWER(TRIM(GuidControl));
END
GO

-- Deletes a run's log rows (its totals stay).
CREATE OR REPLACE PROCEDURE SPCLEARPROCESSLOG(IN GuidProcess VARCHAR(64))
BEGIN
    DELETE l FROM MigradorLog l WHERE l.GuidProcess = LOWER(TRIM(GuidProcess));
END
GO

-- The duplicated UUIDs of a run.
CREATE OR REPLACE PROCEDURE spGetDuplicateDocuments(IN GuidProcess VARCHAR(64), IN Process INT)
BEGIN
    SELECT d.GuidDocumentDuplicado, d.GuidDocumentInDB, d.UUID
    FROM MigradorDuplicados d
    WHERE d.GuidProcess = LOWER(TRIM(GuidProcess)) AND d.ProcessType = Process
    ORDER BY d.IdDuplicado;
END
GO

-- Deletes them once their JSON report is written. Result 1.
CREATE OR REPLACE PROCEDURE spDelDuplicateDocuments(IN GuidProcess VARCHAR(64), IN Process INT)
BEGIN
    DECLARE result INT DEFAULT 1;
    DELETE d FROM MigradorDuplicados d WHERE d.GuidProcess = LOWER(TRIM(GuidProcess)) AND d.ProcessType = Process;
    SELECT result AS Result;
END
GO

-- Stores the full path of the JSON report of a run in its header. Result 1 when the header is
-- there, 0 otherwise.
CREATE OR REPLACE PROCEDURE spUdpProcessControl(IN GuidCompany VARCHAR(64), IN GuidProcess VARCHAR(64), IN Process INT, IN PathJson VARCHAR(500))
BEGIN
    DECLARE result INT DEFAULT 0;
    UPDATE tb_ProcessControl p SET p.JSONName = PathJson
    WHERE p.GuidControl = LOWER(TRIM(GuidProcess)) AND p.GuidCompany = LOWER(TRIM(GuidCompany)) AND p.ProcessType = Process;
    SELECT COUNT(*) INTO result FROM tb_ProcessControl p
    WHERE p.GuidControl = LOWER(TRIM(GuidProcess)) AND p.JSONName = PathJson;
    SELECT result AS Result;
END
GO

-- == Merge (issue 8) ==
-- MergeCompanies (MergeRepository) brings the documents of a source company into a destination
-- company: a new document is added, one whose GuidDocument or UUID the destination already holds
-- is replaced by the source's, the source's references are appended, and the files follow their
-- documents (MergeContent.moveContentDoc). The source company keeps its own documents. The steps,
-- in the order the repository calls them, each answering result (INT) 1 done or 0 failed:
--   spMergeCheckToContinue     1 when no other merge runs, and then it holds the turn (Reserved)
--                              until spMergeNew; 0 when a merge runs;
--   spMergeNew                 starts the run (Running): source and destination in the directory;
--   spMergeGetDocuments        lists the source's documents (InternalMergeDocuments);
--   spMergeApplyBussinesRules  marks each one NEW or OVERWRITE (the destination's document that it
--                              replaces: GuidDestiny in the KindDestiny metadata database);
--   spMergeAddNewDocs, spMergeOverWriteDocs, spMergeAppendExp  write the destination's metadata
--                              databases, each one in a transaction;
--   spMergeEnd                 ends the run (Finished, 100 %), unless it stopped with an error.
-- A step of a run that is not Running answers 0. SPUpdProgress records progress or the error.
-- The progress goes to tb_ProcessMonitor under GuidControl = GuidProcess_Merge (ID_Process 3,
-- StatusProcess Merge or Error), where GetPercentage reads it: TotalDocs = the source's
-- documents, TotalExtracted = those whose files have been copied.
USE DB_Directory;
GO

-- One row per merge run. Status: Reserved (spMergeCheckToContinue gave the turn), Running,
-- Error, Finished. A Reserved row older than a minute, or a Running one not updated for an hour
-- (its service stopped), no longer blocks a new merge.
CREATE TABLE IF NOT EXISTS InternalMergeProcess (
    GuidProcess_Merge VARCHAR(36) NOT NULL PRIMARY KEY,
    GuidMigrateProcess VARCHAR(36) NULL,
    GuidCompanySource VARCHAR(36) NULL,
    GuidCompanyDestination VARCHAR(36) NULL,
    Status VARCHAR(20) NOT NULL,
    Progress INT NOT NULL DEFAULT 0,
    TotalDocs INT NOT NULL DEFAULT 0,
    ProcessedDocs INT NOT NULL DEFAULT 0,
    Description VARCHAR(500) NULL,
    Started DATETIME NOT NULL,
    LastUpdate DATETIME NOT NULL,
    Finished DATETIME NULL
);
GO

-- The documents of the source in a run. Kind: the source metadata database (1 document_,
-- 2 other_); Action NEW or OVERWRITE; for OVERWRITE the destination's document it replaces.
CREATE TABLE IF NOT EXISTS InternalMergeDocuments (
    GuidProcess_Merge VARCHAR(36) NOT NULL,
    GuidDocument VARCHAR(36) NOT NULL,
    Kind INT NOT NULL,
    UUID VARCHAR(36) NULL,
    Action VARCHAR(10) NULL,
    GuidDestiny VARCHAR(36) NULL,
    KindDestiny INT NULL,
    PRIMARY KEY (GuidProcess_Merge, GuidDocument)
);
GO

-- The metadata database (Kind 1 document_, 2 other_) of the run's source or destination company,
-- quoted for a statement.
CREATE OR REPLACE FUNCTION fnMergeDb(GuidProcess VARCHAR(36), Side VARCHAR(11), Kind INT) RETURNS VARCHAR(140) READS SQL DATA
BEGIN
    RETURN (SELECT CONCAT('`', REPLACE(ELT(Kind, i.DB_DocumentsMetadata, i.DB_OthersMetadata), '`', '``'), '`')
            FROM InternalMergeProcess m
            JOIN IndexMetadata i ON i.GuidCompany = IF(Side = 'source', m.GuidCompanySource, m.GuidCompanyDestination)
            WHERE m.GuidProcess_Merge = GuidProcess);
END
GO

-- The columns that a table has in both metadata databases (quoted, each after Prefix), without
-- the auto-increment ones: the column list of a copy from one to the other.
CREATE OR REPLACE FUNCTION fnMergeColumns(SourceDb VARCHAR(140), DestinyDb VARCHAR(140), TableName VARCHAR(64), Prefix VARCHAR(10))
RETURNS TEXT READS SQL DATA
BEGIN
    RETURN (SELECT GROUP_CONCAT(CONCAT(Prefix, '`', d.COLUMN_NAME, '`') ORDER BY d.ORDINAL_POSITION SEPARATOR ', ')
            FROM information_schema.COLUMNS d
            JOIN information_schema.COLUMNS s
              ON s.TABLE_SCHEMA = REPLACE(TRIM(BOTH '`' FROM SourceDb), '``', '`') AND s.TABLE_NAME = d.TABLE_NAME AND s.COLUMN_NAME = d.COLUMN_NAME
            WHERE d.TABLE_SCHEMA = REPLACE(TRIM(BOTH '`' FROM DestinyDb), '``', '`') AND d.TABLE_NAME = TableName
              AND d.EXTRA NOT LIKE '%auto_increment%');
END
GO

-- 1 when the run is Running.
CREATE OR REPLACE FUNCTION fnMergeRunning(GuidProcess VARCHAR(36)) RETURNS INT READS SQL DATA
BEGIN
    RETURN EXISTS (SELECT 1 FROM InternalMergeProcess m WHERE m.GuidProcess_Merge = GuidProcess AND m.Status = 'Running');
END
GO

-- Records the progress of a run (NULL keeps a value) and copies it to tb_ProcessMonitor. The
-- status Error stops the run.
CREATE OR REPLACE PROCEDURE spMergeSetProgress(IN GuidProcess VARCHAR(36), IN Progress INT, IN StatusProc VARCHAR(20),
    IN Processed INT, IN Description VARCHAR(500))
BEGIN
    UPDATE InternalMergeProcess m
    SET m.Progress = COALESCE(Progress, m.Progress),
        m.ProcessedDocs = COALESCE(Processed, m.ProcessedDocs),
        m.Description = COALESCE(Description, m.Description),
        m.Status = IF(StatusProc = 'Error', 'Error', m.Status),
        m.Finished = IF(StatusProc = 'Error', UTC_TIMESTAMP(), m.Finished),
        m.LastUpdate = UTC_TIMESTAMP()
    WHERE m.GuidProcess_Merge = GuidProcess;
    INSERT INTO tb_ProcessMonitor (GuidControl, GuidCompany, ID_Process, Percentage, TotalExtracted, TotalDocs,
        ProcessDescription, StatusProcess, Started, LastUpdate)
    SELECT m.GuidProcess_Merge, COALESCE(m.GuidCompanyDestination, ''), 3, m.Progress, m.ProcessedDocs, m.TotalDocs,
        m.Description, IF(m.Status = 'Error', 'Error', 'Merge'), m.Started, m.LastUpdate
    FROM InternalMergeProcess m WHERE m.GuidProcess_Merge = GuidProcess
    ON DUPLICATE KEY UPDATE Percentage = VALUES(Percentage), TotalExtracted = VALUES(TotalExtracted),
        TotalDocs = VALUES(TotalDocs), ProcessDescription = VALUES(ProcessDescription),
        StatusProcess = VALUES(StatusProcess), LastUpdate = VALUES(LastUpdate);
END
GO

-- 1 when no merge runs: the caller then holds the turn until its spMergeNew. 0 when one runs.
CREATE OR REPLACE PROCEDURE spMergeCheckToContinue()
BEGIN
    DECLARE granted INT DEFAULT 0;
    IF GET_LOCK('DB_Directory.merge', 10) = 1 THEN
        IF NOT EXISTS (SELECT 1 FROM InternalMergeProcess m
                       WHERE (m.Status = 'Running' AND m.LastUpdate > UTC_TIMESTAMP() - INTERVAL 1 HOUR)
                          OR (m.Status = 'Reserved' AND m.LastUpdate > UTC_TIMESTAMP() - INTERVAL 1 MINUTE)) THEN
            UPDATE InternalMergeProcess m SET m.Status = 'Error', m.Finished = UTC_TIMESTAMP() WHERE m.Status = 'Running';
            DELETE m FROM InternalMergeProcess m WHERE m.Status = 'Reserved';
            INSERT INTO InternalMergeProcess (GuidProcess_Merge, Status, Started, LastUpdate)
            VALUES (UUID(), 'Reserved', UTC_TIMESTAMP(), UTC_TIMESTAMP());
            SET granted = 1;
        END IF;
        DO RELEASE_LOCK('DB_Directory.merge');
    END IF;
    SELECT granted AS result;
END
GO

-- Starts the run from the reservation. 0 (and the run in Error) when a company is not in the
-- directory or both are the same one.
CREATE OR REPLACE PROCEDURE spMergeNew(IN GuidProcess_Merge VARCHAR(64), IN GuidMigrateProcess VARCHAR(64),
    IN GuidCompanySource VARCHAR(64), IN GuidCompanyDestination VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    DECLARE s VARCHAR(36) DEFAULT (SELECT i.GuidCompany FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompanySource));
    DECLARE d VARCHAR(36) DEFAULT (SELECT i.GuidCompany FROM IndexMetadata i WHERE i.GuidCompany = TRIM(GuidCompanyDestination));
    DELETE m FROM InternalMergeProcess m WHERE m.Status = 'Reserved';
    DELETE x FROM InternalMergeDocuments x;
    INSERT INTO InternalMergeProcess (GuidProcess_Merge, GuidMigrateProcess, GuidCompanySource, GuidCompanyDestination,
        Status, Started, LastUpdate)
    VALUES (p, TRIM(GuidMigrateProcess), COALESCE(s, TRIM(GuidCompanySource)), COALESCE(d, TRIM(GuidCompanyDestination)),
        'Running', UTC_TIMESTAMP(), UTC_TIMESTAMP());
    IF s IS NULL OR d IS NULL OR s = d THEN
        CALL spMergeSetProgress(p, -1, 'Error', NULL, 'La empresa fuente o la destino no está registrada, o son la misma');
        SELECT 0 AS result;
    ELSE
        CALL spMergeSetProgress(p, 0, 'Merge', NULL, 'Inicia el merge de las empresas');
        SELECT 1 AS result;
    END IF;
END
GO

-- Lists the documents of the source's two metadata databases.
CREATE OR REPLACE PROCEDURE spMergeGetDocuments(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    DECLARE total INT DEFAULT 0;
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        FOR k IN 1..2 DO
            SET @mergeSql = CONCAT('INSERT IGNORE INTO InternalMergeDocuments (GuidProcess_Merge, GuidDocument, Kind, UUID) ',
                'SELECT ?, d.GuidDocument, ?, COALESCE(d.UUID, d.UUIDRetenciones) FROM ', fnMergeDb(p, 'source', k), '.Documents d');
            PREPARE mergeStmt FROM @mergeSql;
            EXECUTE mergeStmt USING p, k;
            DEALLOCATE PREPARE mergeStmt;
        END FOR;
        SET total = (SELECT COUNT(*) FROM InternalMergeDocuments x WHERE x.GuidProcess_Merge = p);
        UPDATE InternalMergeProcess m SET m.TotalDocs = total WHERE m.GuidProcess_Merge = p;
        CALL spMergeSetProgress(p, 10, 'Merge', 0, CONCAT('Documentos de la empresa fuente: ', total));
        SELECT 1 AS result;
    END IF;
END
GO

-- NEW, or OVERWRITE when the destination holds a document of the same UUID or, which wins, of
-- the same GuidDocument (in either of its metadata databases).
CREATE OR REPLACE PROCEDURE spMergeApplyBussinesRules(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        UPDATE InternalMergeDocuments x SET x.Action = 'NEW', x.GuidDestiny = NULL, x.KindDestiny = NULL
        WHERE x.GuidProcess_Merge = p;
        FOR r IN 1..4 DO
            SET @mergeSql = CONCAT('UPDATE InternalMergeDocuments x JOIN ', fnMergeDb(p, 'destination', (r - 1) % 2 + 1), '.Documents d ON ',
                IF(r <= 2, 'x.UUID IS NOT NULL AND (d.UUID = x.UUID OR d.UUIDRetenciones = x.UUID)', 'd.GuidDocument = x.GuidDocument'),
                ' SET x.Action = ''OVERWRITE'', x.GuidDestiny = d.GuidDocument, x.KindDestiny = ? WHERE x.GuidProcess_Merge = ?');
            PREPARE mergeStmt FROM @mergeSql;
            EXECUTE mergeStmt USING (r - 1) % 2 + 1, p;
            DEALLOCATE PREPARE mergeStmt;
        END FOR;
        CALL spMergeSetProgress(p, 20, 'Merge', NULL, CONCAT('Documentos nuevos: ',
            (SELECT COUNT(*) FROM InternalMergeDocuments x WHERE x.GuidProcess_Merge = p AND x.Action = 'NEW'),
            ', a sobrescribir: ',
            (SELECT COUNT(*) FROM InternalMergeDocuments x WHERE x.GuidProcess_Merge = p AND x.Action = 'OVERWRITE')));
        SELECT 1 AS result;
    END IF;
END
GO

-- Copies the run's documents of an action (and their certificates) from the source's metadata
-- database to the destination's of the same kind.
CREATE OR REPLACE PROCEDURE spMergeCopyDocuments(IN GuidProcess VARCHAR(36), IN MergeAction VARCHAR(10))
BEGIN
    DECLARE src, dst VARCHAR(140);
    FOR k IN 1..2 DO
        SET src = fnMergeDb(GuidProcess, 'source', k);
        SET dst = fnMergeDb(GuidProcess, 'destination', k);
        FOR t IN 1..2 DO
            SET @mergeSql = CONCAT('INSERT ', IF(t = 2, 'IGNORE ', ''), 'INTO ', dst, '.', ELT(t, 'Documents', 'Certificates'),
                ' (', fnMergeColumns(src, dst, ELT(t, 'Documents', 'Certificates'), ''), ') ',
                'SELECT ', fnMergeColumns(src, dst, ELT(t, 'Documents', 'Certificates'), 's.'), ' FROM ', src, '.',
                ELT(t, 'Documents', 'Certificates'), ' s JOIN InternalMergeDocuments x ON x.GuidDocument = s.GuidDocument ',
                'WHERE x.GuidProcess_Merge = ? AND x.Kind = ? AND x.Action = ?');
            PREPARE mergeStmt FROM @mergeSql;
            EXECUTE mergeStmt USING GuidProcess, k, MergeAction;
            DEALLOCATE PREPARE mergeStmt;
        END FOR;
    END FOR;
END
GO

CREATE OR REPLACE PROCEDURE spMergeAddNewDocs(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        START TRANSACTION;
        CALL spMergeCopyDocuments(p, 'NEW');
        COMMIT;
        CALL spMergeSetProgress(p, 40, 'Merge', NULL, 'Documentos nuevos agregados');
        SELECT 1 AS result;
    END IF;
END
GO

-- Deletes each destination document that a source document replaces (and its certificates),
-- copies the source's, and points the destination's references to the old one at the new one.
CREATE OR REPLACE PROCEDURE spMergeOverWriteDocs(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    DECLARE dst VARCHAR(140);
    DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        START TRANSACTION;
        FOR k IN 1..2 DO
            SET dst = fnMergeDb(p, 'destination', k);
            FOR t IN 1..2 DO
                SET @mergeSql = CONCAT('DELETE d FROM ', dst, '.', ELT(t, 'Documents', 'Certificates'), ' d ',
                    'JOIN InternalMergeDocuments x ON x.GuidDestiny = d.GuidDocument ',
                    'WHERE x.GuidProcess_Merge = ? AND x.KindDestiny = ? AND x.Action = ''OVERWRITE''');
                PREPARE mergeStmt FROM @mergeSql;
                EXECUTE mergeStmt USING p, k;
                DEALLOCATE PREPARE mergeStmt;
            END FOR;
        END FOR;
        CALL spMergeCopyDocuments(p, 'OVERWRITE');
        FOR k IN 1..2 DO
            SET dst = fnMergeDb(p, 'destination', k);
            FOR c IN 1..2 DO
                SET @mergeSql = CONCAT('UPDATE IGNORE ', dst, '.DocumentReferences r JOIN InternalMergeDocuments x ON x.GuidDestiny = r.',
                    ELT(c, 'Guid_Exp', 'Guid_Rel'), ' SET r.', ELT(c, 'Guid_Exp', 'Guid_Rel'), ' = x.GuidDocument ',
                    'WHERE x.GuidProcess_Merge = ? AND x.Action = ''OVERWRITE'' AND x.GuidDestiny <> x.GuidDocument');
                PREPARE mergeStmt FROM @mergeSql;
                EXECUTE mergeStmt USING p;
                SET @mergeSql = CONCAT('DELETE r FROM ', dst, '.DocumentReferences r JOIN InternalMergeDocuments x ON x.GuidDestiny = r.',
                    ELT(c, 'Guid_Exp', 'Guid_Rel'), ' WHERE x.GuidProcess_Merge = ? AND x.Action = ''OVERWRITE'' AND x.GuidDestiny <> x.GuidDocument');
                PREPARE mergeStmt FROM @mergeSql;
                EXECUTE mergeStmt USING p;
                DEALLOCATE PREPARE mergeStmt;
            END FOR;
        END FOR;
        COMMIT;
        CALL spMergeSetProgress(p, 60, 'Merge', NULL, 'Documentos sobrescritos');
        SELECT 1 AS result;
    END IF;
END
GO

-- Appends the source's references to the destination's (the same pair once).
CREATE OR REPLACE PROCEDURE spMergeAppendExp(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    DECLARE src, dst VARCHAR(140);
    DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        START TRANSACTION;
        FOR k IN 1..2 DO
            SET src = fnMergeDb(p, 'source', k);
            SET dst = fnMergeDb(p, 'destination', k);
            SET @mergeSql = CONCAT('INSERT IGNORE INTO ', dst, '.DocumentReferences (', fnMergeColumns(src, dst, 'DocumentReferences', ''), ') ',
                'SELECT ', fnMergeColumns(src, dst, 'DocumentReferences', 'r.'), ' FROM ', src, '.DocumentReferences r');
            PREPARE mergeStmt FROM @mergeSql;
            EXECUTE mergeStmt;
            DEALLOCATE PREPARE mergeStmt;
        END FOR;
        COMMIT;
        CALL spMergeSetProgress(p, 70, 'Merge', NULL, 'Referencias agregadas; se copian los archivos de los documentos');
        SELECT 1 AS result;
    END IF;
END
GO

-- Ends the run: Finished at 100 %. A run stopped by an error keeps its Error (result 0).
CREATE OR REPLACE PROCEDURE spMergeEnd(IN GuidProcess_Merge VARCHAR(64))
BEGIN
    DECLARE p VARCHAR(36) DEFAULT TRIM(GuidProcess_Merge);
    IF fnMergeRunning(p) = 0 THEN
        SELECT 0 AS result;
    ELSE
        UPDATE InternalMergeProcess m SET m.Status = 'Finished', m.Finished = UTC_TIMESTAMP() WHERE m.GuidProcess_Merge = p;
        CALL spMergeSetProgress(p, 100, 'Merge', NULL, 'Merge terminado');
        SELECT 1 AS result;
    END IF;
END
GO

-- Progress of a run (Progress, and Processed documents when sent); StatusProc Error stops it.
CREATE OR REPLACE PROCEDURE SPUpdProgress(IN GuidProcess VARCHAR(64), IN Progress INT, IN StatusProc VARCHAR(20), IN Processed INT)
BEGIN
    IF EXISTS (SELECT 1 FROM InternalMergeProcess m WHERE m.GuidProcess_Merge = TRIM(GuidProcess)) THEN
        CALL spMergeSetProgress(TRIM(GuidProcess), Progress, StatusProc, Processed,
            IF(StatusProc = 'Error' AND fnMergeRunning(TRIM(GuidProcess)) = 1, 'El merge se detuvo por un error', NULL));
        SELECT 1 AS result;
    ELSE
        SELECT 0 AS result;
    END IF;
END
GO

-- == Backup and restore (issue 6) ==
USE DB_Directory;
GO

-- The progress of a backup (ID_Process 1) or restore (ID_Process 2), as spProcessMonitor writes
-- it, with the documents done (TotalExtracted) of all it holds (TotalDocs).
CREATE OR REPLACE PROCEDURE spProcessMonitorDocs(
    IN GuidCompany VARCHAR(64), IN GuidControl VARCHAR(64), IN Percentage DOUBLE, IN ID_Process INT,
    IN ProcessDescription VARCHAR(500), IN StatusProcess VARCHAR(50), IN TotalExtracted BIGINT, IN TotalDocs BIGINT)
BEGIN
    CALL spProcessMonitor(GuidCompany, GuidControl, Percentage, ID_Process, ProcessDescription, StatusProcess);
    UPDATE tb_ProcessMonitor m SET m.TotalExtracted = COALESCE(TotalExtracted, 0), m.TotalDocs = COALESCE(TotalDocs, 0)
    WHERE m.GuidControl = TRIM(GuidControl);
END
GO
