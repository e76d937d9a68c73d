-- Company template "DocumentMetadata" (template 4): the metadata databases of a company,
-- document_<guid>_metadata and other_<guid>_metadata. Applied by the ScriptApplier on
-- CreateCompany and again on UpdateSchemaCompany, one batch at a time (batches end at lines
-- holding only GO), on a connection to the company database: every batch must be able to
-- run again (CREATE TABLE IF NOT EXISTS, CREATE OR REPLACE PROCEDURE, ...). The version it
-- brings a database to is tb_TemplateVersion in DB_Directory (CommonDB.sql): raise it there
-- when this template changes.

-- The template and version this database was last brought to (written by
-- DB_Directory.spSetDataBaseVersion after the template is applied).
CREATE TABLE IF NOT EXISTS SchemaVersion (
    Template VARCHAR(50) NOT NULL PRIMARY KEY,
    Version DECIMAL(6,2) NOT NULL,
    Applied DATETIME NOT NULL
);
GO

-- == Documents (issue 4) ==
-- Documents: one row per stored document. Filled by spAddDocumento from the Metadata XML that
-- Storage serialises (GuidDocument, Type, Hash, TimeStamp and the document: DocumentType is the
-- kind of file, XML or PDF; the CFDI / retenciones fields come from its body); MetadataXml keeps
-- that XML whole. The sixteen application fields (CommonDC/DictionaryItems.cs) are written by
-- Document_Update, named like the dictionary's CampoADD. Tags and columns: src/Dictionary/dictionary.json.
CREATE TABLE IF NOT EXISTS Documents (
    GuidDocument VARCHAR(36) NOT NULL PRIMARY KEY,
    Type VARCHAR(64) NOT NULL,
    DocumentType VARCHAR(16) NULL,
    Hash VARCHAR(128) NULL,
    TimeStamp DATETIME NULL,
    UUID VARCHAR(36) NULL,
    UUIDRetenciones VARCHAR(36) NULL,
    RFCEmisor VARCHAR(20) NULL,
    RFCReceptor VARCHAR(20) NULL,
    Fecha DATETIME NULL,
    Serie VARCHAR(50) NULL,
    Folio VARCHAR(50) NULL,
    Total DECIMAL(20,6) NULL,
    FechaTimbrado DATETIME NULL,
    MetadataEstatusApp VARCHAR(255) NULL,
    UserResponsibleApp VARCHAR(255) NULL,
    ReferenceApp VARCHAR(255) NULL,
    NotesApp TEXT NULL,
    ProcessApp VARCHAR(255) NULL,
    NoPaymentStatusapp VARCHAR(255) NULL,
    StartPeriodDate VARCHAR(50) NULL,
    EndPeriodDate VARCHAR(50) NULL,
    Period VARCHAR(50) NULL,
    Year VARCHAR(50) NULL,
    TotalPayRoll VARCHAR(50) NULL,
    SalaryType VARCHAR(255) NULL,
    ClaveDescripcion VARCHAR(255) NULL,
    Validez VARCHAR(255) NULL,
    CancelDate VARCHAR(50) NULL,
    CancelStatus VARCHAR(255) NULL,
    MetadataXml LONGTEXT NULL,
    KEY ix_Documents_Type (Type),
    KEY ix_Documents_UUID (UUID),
    KEY ix_Documents_UUIDRetenciones (UUIDRetenciones),
    KEY ix_Documents_RFCEmisor (RFCEmisor),
    KEY ix_Documents_Fecha (Fecha)
);
GO

-- Certificates (tags of Documento CERTIFICADO), joined to their document on GuidDocument.
CREATE TABLE IF NOT EXISTS Certificates (
    GuidCertificate VARCHAR(36) NOT NULL PRIMARY KEY,
    GuidDocument VARCHAR(36) NULL,
    NoCertificado VARCHAR(40) NULL,
    RFCCertificado VARCHAR(20) NULL,
    ValidoDesde DATETIME NULL,
    ValidoHasta DATETIME NULL,
    KEY ix_Certificates_Document (GuidDocument)
);
GO

-- References between documents: the row (Guid_Exp, Guid_Rel) says that document Guid_Exp refers
-- to document Guid_Rel (GetReference selects on Guid_Exp and answers Guid_Rel as "related").
-- Queries join it to Documents on Guid_Exp. The columns after Comment_Exp hold the other values
-- of Reference_Create (fecha and the application's docapp fields).
CREATE TABLE IF NOT EXISTS DocumentReferences (
    IdReference BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Guid_Exp VARCHAR(36) NOT NULL,
    Guid_Rel VARCHAR(36) NOT NULL,
    Type_Exp VARCHAR(64) NULL,
    ApplicationType_Exp VARCHAR(64) NULL,
    TimeStamp_Exp DATETIME NULL,
    Comment_Exp VARCHAR(1000) NULL,
    Fecha_Exp VARCHAR(50) NULL,
    Tipo VARCHAR(255) NULL,
    Subtipo VARCHAR(255) NULL,
    Ejercicio VARCHAR(255) NULL,
    Periodo VARCHAR(255) NULL,
    Numero VARCHAR(255) NULL,
    Subtiponumero VARCHAR(255) NULL,
    Cuenta VARCHAR(255) NULL,
    Folio VARCHAR(255) NULL,
    Responsable VARCHAR(255) NULL,
    UNIQUE KEY ux_DocumentReferences (Guid_Exp, Guid_Rel),
    KEY ix_DocumentReferences_Rel (Guid_Rel)
);
GO

-- The T-SQL forms that the code writes into query text, in MariaDB's: a leading ';',
-- SET DATEFORMAT, [db].dbo.table and [name].
CREATE OR REPLACE FUNCTION fnAdaptTSql(q LONGTEXT) RETURNS LONGTEXT DETERMINISTIC
BEGIN
    SET q = REGEXP_REPLACE(q, '^\\s*;', '');
    SET q = REGEXP_REPLACE(q, '(?i)SET\\s+DATEFORMAT\\s+\\w+\\s*;\\s*', '');
    SET q = REGEXP_REPLACE(q, '\\[([^\\]\\[]+)\\]\\.dbo\\.', '`\\1`.');
    RETURN REGEXP_REPLACE(q, '\\[(\\w+)\\]', '`\\1`');
END
GO

-- A date and time of XML (yyyy-MM-ddTHH:mm:ss, any fraction or zone after it is dropped), NULL
-- when the text is not one.
CREATE OR REPLACE FUNCTION fnXmlDateTime(v VARCHAR(100)) RETURNS DATETIME DETERMINISTIC
BEGIN
    RETURN IF(v REGEXP '^[0-9]{4}-[0-9]{2}-[0-9]{2}([T ][0-9]{2}:[0-9]{2}(:[0-9]{2})?)?', CAST(LEFT(v, 19) AS DATETIME), NULL);
END
GO

-- Stores a document from its Metadata XML (pXmlFile). Result 2: stored; 1: not stored, the
-- document (its GuidDocument, or a document with its UUID) is already there and pSobreEscribe
-- is not 1; 3: refused, the XML is not well formed or has no GuidDocument or Type. With pSobreEscribe 1 an existing
-- document of that GuidDocument is replaced (its application fields stay).
CREATE OR REPLACE PROCEDURE spAddDocumento(IN pXmlFile LONGTEXT, IN pDeleteDocument INT, IN pSobreEscribe INT)
proc: BEGIN
    DECLARE g, u VARCHAR(36);
    DECLARE t VARCHAR(64);
    DECLARE isRetencion INT;
    DECLARE overwrite INT DEFAULT COALESCE(pSobreEscribe, 0);
    DECLARE EXIT HANDLER FOR 1525 SELECT 3 AS Result;
    SET g = NULLIF(TRIM(ExtractValue(pXmlFile, '/Metadata/GuidDocument')), '');
    SET t = NULLIF(TRIM(ExtractValue(pXmlFile, '/Metadata/Type')), '');
    IF g IS NULL OR t IS NULL THEN
        SELECT 3 AS Result;
        LEAVE proc;
    END IF;
    SET u = NULLIF(TRIM(ExtractValue(pXmlFile, '//tfd:TimbreFiscalDigital/@UUID')), '');
    SET isRetencion = ExtractValue(pXmlFile, 'count(//retenciones:Retenciones)') > 0;
    IF overwrite <> 1 AND (EXISTS (SELECT 1 FROM Documents d WHERE d.GuidDocument = g)
        OR EXISTS (SELECT 1 FROM Documents d WHERE u IS NOT NULL AND (d.UUID = u OR d.UUIDRetenciones = u))) THEN
        SELECT 1 AS Result;
        LEAVE proc;
    END IF;
    INSERT INTO Documents (GuidDocument, Type, DocumentType, Hash, TimeStamp, UUID, UUIDRetenciones,
        RFCEmisor, RFCReceptor, Fecha, Serie, Folio, Total, FechaTimbrado, MetadataXml)
    VALUES (g, t,
        NULLIF(ExtractValue(pXmlFile, '/Metadata/Document/Document/Type'), ''),
        NULLIF(ExtractValue(pXmlFile, '/Metadata/Hash'), ''),
        fnXmlDateTime(ExtractValue(pXmlFile, '/Metadata/TimeStamp')),
        IF(isRetencion, NULL, u),
        IF(isRetencion, u, NULL),
        COALESCE(NULLIF(ExtractValue(pXmlFile, '//cfdi:Emisor/@Rfc'), ''), NULLIF(ExtractValue(pXmlFile, '//cfdi:Emisor/@rfc'), ''),
                 NULLIF(ExtractValue(pXmlFile, '//retenciones:Emisor/@RfcE'), ''), NULLIF(ExtractValue(pXmlFile, '//retenciones:Emisor/@RFCEmisor'), '')),
        COALESCE(NULLIF(ExtractValue(pXmlFile, '//cfdi:Receptor/@Rfc'), ''), NULLIF(ExtractValue(pXmlFile, '//cfdi:Receptor/@rfc'), '')),
        fnXmlDateTime(COALESCE(NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@Fecha'), ''), NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@fecha'), ''),
                      ExtractValue(pXmlFile, '//retenciones:Retenciones/@FechaExp'))),
        COALESCE(NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@Serie'), ''), NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@serie'), '')),
        COALESCE(NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@Folio'), ''), NULLIF(ExtractValue(pXmlFile, '//cfdi:Comprobante/@folio'), ''),
                 NULLIF(ExtractValue(pXmlFile, '//retenciones:Retenciones/@FolioInt'), '')),
        CAST(NULLIF(REGEXP_SUBSTR(CONCAT(ExtractValue(pXmlFile, '//cfdi:Comprobante/@Total'), ExtractValue(pXmlFile, '//cfdi:Comprobante/@total')), '^-?[0-9]+(\\.[0-9]+)?$'), '') AS DECIMAL(20,6)),
        fnXmlDateTime(ExtractValue(pXmlFile, '//tfd:TimbreFiscalDigital/@FechaTimbrado')),
        pXmlFile)
    ON DUPLICATE KEY UPDATE Type = VALUES(Type), DocumentType = VALUES(DocumentType), Hash = VALUES(Hash),
        TimeStamp = VALUES(TimeStamp), UUID = VALUES(UUID), UUIDRetenciones = VALUES(UUIDRetenciones),
        RFCEmisor = VALUES(RFCEmisor), RFCReceptor = VALUES(RFCReceptor), Fecha = VALUES(Fecha),
        Serie = VALUES(Serie), Folio = VALUES(Folio), Total = VALUES(Total),
        FechaTimbrado = VALUES(FechaTimbrado), MetadataXml = VALUES(MetadataXml);
    SELECT 2 AS Result;
END
GO

-- Deletes a document's metadata (the ContentManager then deletes its file). pbDeleteDocument
-- is accepted and not used: the caller always sends 1.
CREATE OR REPLACE PROCEDURE DocumentoCFDI_Delete(IN puGuidDocument VARCHAR(64), IN pbDeleteDocument INT)
BEGIN
    DELETE c FROM Certificates c WHERE c.GuidDocument = TRIM(puGuidDocument);
    DELETE d FROM Documents d WHERE d.GuidDocument = TRIM(puGuidDocument);
END
GO

-- The paged search (DataContext.GetDataQuery): returns the rows of queryPag in row-number order
-- and puts the count of queryCount (T-SQL "SELECT @rowCount = COUNT(x) FROM ...") in totalReg.
CREATE OR REPLACE PROCEDURE spGetDatas(IN queryPag LONGTEXT, IN queryCount LONGTEXT, OUT totalReg INT)
BEGIN
    SET @getDatasSql = CONCAT(fnAdaptTSql(queryPag), ' ORDER BY rownumber');
    PREPARE getDatas FROM @getDatasSql;
    EXECUTE getDatas;
    DEALLOCATE PREPARE getDatas;
    SET @rowCount = 0;
    SET @getDatasSql = REGEXP_REPLACE(fnAdaptTSql(queryCount), '@rowCount\\s*=\\s*(COUNT\\s*\\([^)]*\\))', '\\1 INTO @rowCount');
    PREPARE getDatas FROM @getDatasSql;
    EXECUTE getDatas;
    DEALLOCATE PREPARE getDatas;
    SET totalReg = @rowCount;
END
GO

-- == Metadata and references (issue 5) ==
-- Changes a document's application fields (Documents columns named like the dictionary's
-- CampoADD): only the fields sent (non-NULL) change, a blank value clears one. `Values`, when
-- sent, is a JSON object of CampoADD and value for the fields not sent one by one. Resultado:
-- 2 updated; 3 nothing to change (no field sent, or the fields already hold those values);
-- 1 the document is in neither metadata database of its company; 4 no GuidDocument or a
-- `Values` that is not a JSON object. It runs on both metadata databases, so the one that lacks
-- a document its sibling holds answers no row.
CREATE OR REPLACE PROCEDURE Document_Update(IN GuidDocument VARCHAR(64), IN `Values` LONGTEXT,
    IN MetadataEstatusApp VARCHAR(255), IN UserResponsibleApp VARCHAR(255), IN ReferenceApp VARCHAR(255),
    IN NotesApp TEXT, IN ProcessApp VARCHAR(255), IN NoPaymentStatusapp VARCHAR(255),
    IN StartPeriodDate VARCHAR(50), IN EndPeriodDate VARCHAR(50), IN Period VARCHAR(50), IN Year VARCHAR(50),
    IN TotalPayRoll VARCHAR(50), IN SalaryType VARCHAR(255), IN ClaveDescripcion VARCHAR(255),
    IN Validez VARCHAR(255), IN CancelDate VARCHAR(50), IN CancelStatus VARCHAR(255))
proc: BEGIN
    DECLARE g VARCHAR(64) DEFAULT TRIM(GuidDocument);
    DECLARE sibling VARCHAR(64);
    DECLARE oldValues, newValues LONGTEXT;
    IF COALESCE(g, '') = '' OR (`Values` IS NOT NULL AND COALESCE(JSON_TYPE(`Values`), '') <> 'OBJECT') THEN
        SELECT 4 AS Resultado;
        LEAVE proc;
    END IF;
    IF `Values` IS NOT NULL THEN
        SET MetadataEstatusApp = COALESCE(MetadataEstatusApp, JSON_VALUE(`Values`, '$.MetadataEstatusApp')),
            UserResponsibleApp = COALESCE(UserResponsibleApp, JSON_VALUE(`Values`, '$.UserResponsibleApp')),
            ReferenceApp = COALESCE(ReferenceApp, JSON_VALUE(`Values`, '$.ReferenceApp')),
            NotesApp = COALESCE(NotesApp, JSON_VALUE(`Values`, '$.NotesApp')),
            ProcessApp = COALESCE(ProcessApp, JSON_VALUE(`Values`, '$.ProcessApp')),
            NoPaymentStatusapp = COALESCE(NoPaymentStatusapp, JSON_VALUE(`Values`, '$.NoPaymentStatusapp')),
            StartPeriodDate = COALESCE(StartPeriodDate, JSON_VALUE(`Values`, '$.StartPeriodDate')),
            EndPeriodDate = COALESCE(EndPeriodDate, JSON_VALUE(`Values`, '$.EndPeriodDate')),
            Period = COALESCE(Period, JSON_VALUE(`Values`, '$.Period')),
            Year = COALESCE(Year, JSON_VALUE(`Values`, '$.Year')),
            TotalPayRoll = COALESCE(TotalPayRoll, JSON_VALUE(`Values`, '$.TotalPayRoll')),
            SalaryType = COALESCE(SalaryType, JSON_VALUE(`Values`, '$.SalaryType')),
            ClaveDescripcion = COALESCE(ClaveDescripcion, JSON_VALUE(`Values`, '$.ClaveDescripcion')),
            Validez = COALESCE(Validez, JSON_VALUE(`Values`, '$.Validez')),
            CancelDate = COALESCE(CancelDate, JSON_VALUE(`Values`, '$.CancelDate')),
            CancelStatus = COALESCE(CancelStatus, JSON_VALUE(`Values`, '$.CancelStatus'));
    END IF;
    IF NOT EXISTS (SELECT 1 FROM Documents d WHERE d.GuidDocument = g) THEN
        SET sibling = (SELECT IF(i.DB_DocumentsMetadata = DATABASE(), i.DB_OthersMetadata, i.DB_DocumentsMetadata)
            FROM DB_Directory.IndexMetadata i WHERE DATABASE() IN (i.DB_DocumentsMetadata, i.DB_OthersMetadata) LIMIT 1);
        SET @docUpdateFound = 0;
        IF sibling IS NOT NULL THEN
            SET @docUpdateSql = CONCAT('SELECT COUNT(*) INTO @docUpdateFound FROM `', REPLACE(sibling, '`', '``'),
                '`.Documents d WHERE d.GuidDocument = ', QUOTE(g));
            PREPARE docUpdate FROM @docUpdateSql;
            EXECUTE docUpdate;
            DEALLOCATE PREPARE docUpdate;
        END IF;
        IF @docUpdateFound = 0 THEN
            SELECT 1 AS Resultado;
        END IF;
        LEAVE proc;
    END IF;
    SET oldValues = (SELECT JSON_ARRAY(d.MetadataEstatusApp, d.UserResponsibleApp, d.ReferenceApp, d.NotesApp, d.ProcessApp,
        d.NoPaymentStatusapp, d.StartPeriodDate, d.EndPeriodDate, d.Period, d.Year, d.TotalPayRoll, d.SalaryType,
        d.ClaveDescripcion, d.Validez, d.CancelDate, d.CancelStatus) FROM Documents d WHERE d.GuidDocument = g);
    UPDATE Documents d SET d.MetadataEstatusApp = COALESCE(MetadataEstatusApp, d.MetadataEstatusApp),
        d.UserResponsibleApp = COALESCE(UserResponsibleApp, d.UserResponsibleApp),
        d.ReferenceApp = COALESCE(ReferenceApp, d.ReferenceApp),
        d.NotesApp = COALESCE(NotesApp, d.NotesApp),
        d.ProcessApp = COALESCE(ProcessApp, d.ProcessApp),
        d.NoPaymentStatusapp = COALESCE(NoPaymentStatusapp, d.NoPaymentStatusapp),
        d.StartPeriodDate = COALESCE(StartPeriodDate, d.StartPeriodDate),
        d.EndPeriodDate = COALESCE(EndPeriodDate, d.EndPeriodDate),
        d.Period = COALESCE(Period, d.Period),
        d.Year = COALESCE(Year, d.Year),
        d.TotalPayRoll = COALESCE(TotalPayRoll, d.TotalPayRoll),
        d.SalaryType = COALESCE(SalaryType, d.SalaryType),
        d.ClaveDescripcion = COALESCE(ClaveDescripcion, d.ClaveDescripcion),
        d.Validez = COALESCE(Validez, d.Validez),
        d.CancelDate = COALESCE(CancelDate, d.CancelDate),
        d.CancelStatus = COALESCE(CancelStatus, d.CancelStatus)
    WHERE d.GuidDocument = g;
    SET newValues = (SELECT JSON_ARRAY(d.MetadataEstatusApp, d.UserResponsibleApp, d.ReferenceApp, d.NotesApp, d.ProcessApp,
        d.NoPaymentStatusapp, d.StartPeriodDate, d.EndPeriodDate, d.Period, d.Year, d.TotalPayRoll, d.SalaryType,
        d.ClaveDescripcion, d.Validez, d.CancelDate, d.CancelStatus) FROM Documents d WHERE d.GuidDocument = g);
    SELECT IF(oldValues = newValues, 3, 2) AS Resultado;
END
GO

-- Relates document GuidRel to each guid of RelatedGuidDocuments (comma-separated): one
-- DocumentReferences row each (Guid_Exp = GuidRel, Guid_Rel = the related guid), replacing the
-- values of a pair already there. result 1: stored; 0: a guid is missing or malformed.
CREATE OR REPLACE PROCEDURE Reference_Create(IN GuidRel VARCHAR(64), IN RelatedGuidDocuments LONGTEXT,
    IN ApplicationType VARCHAR(64), IN TipoDoc VARCHAR(64), IN Fecha VARCHAR(50), IN Comment VARCHAR(1000),
    IN Tipo VARCHAR(255), IN Subtipo VARCHAR(255), IN Ejercicio VARCHAR(255), IN Periodo VARCHAR(255),
    IN Numero VARCHAR(255), IN Subtiponumero VARCHAR(255), IN Cuenta VARCHAR(255), IN Folio VARCHAR(255),
    IN Responsable VARCHAR(255))
proc: BEGIN
    DECLARE guidPattern VARCHAR(60) DEFAULT '[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}';
    DECLARE g VARCHAR(64) DEFAULT TRIM(GuidRel);
    DECLARE related LONGTEXT DEFAULT REPLACE(TRIM(RelatedGuidDocuments), ' ', '');
    IF COALESCE(g REGEXP CONCAT('^', guidPattern, '$'), 0) = 0
        OR COALESCE(related REGEXP CONCAT('^', guidPattern, '(,', guidPattern, ')*$'), 0) = 0 THEN
        SELECT 0 AS result;
        LEAVE proc;
    END IF;
    INSERT INTO DocumentReferences (Guid_Exp, Guid_Rel, Type_Exp, ApplicationType_Exp, TimeStamp_Exp, Comment_Exp, Fecha_Exp,
        Tipo, Subtipo, Ejercicio, Periodo, Numero, Subtiponumero, Cuenta, Folio, Responsable)
    SELECT g, j.rel, TipoDoc, ApplicationType, NOW(), Comment, Fecha,
        Tipo, Subtipo, Ejercicio, Periodo, Numero, Subtiponumero, Cuenta, Folio, Responsable
    FROM JSON_TABLE(CONCAT('["', REPLACE(related, ',', '","'), '"]'), '$[*]' COLUMNS (rel VARCHAR(36) PATH '$')) j
    ON DUPLICATE KEY UPDATE Type_Exp = VALUES(Type_Exp), ApplicationType_Exp = VALUES(ApplicationType_Exp),
        TimeStamp_Exp = VALUES(TimeStamp_Exp), Comment_Exp = VALUES(Comment_Exp), Fecha_Exp = VALUES(Fecha_Exp),
        Tipo = VALUES(Tipo), Subtipo = VALUES(Subtipo), Ejercicio = VALUES(Ejercicio), Periodo = VALUES(Periodo),
        Numero = VALUES(Numero), Subtiponumero = VALUES(Subtiponumero), Cuenta = VALUES(Cuenta),
        Folio = VALUES(Folio), Responsable = VALUES(Responsable);
    SELECT 1 AS result;
END
GO

-- Removes the references of document pGuidDocument to the guids of RelatedGuidDocuments
-- (comma-separated). result 1: at least one removed; 0: none.
CREATE OR REPLACE PROCEDURE Reference_Delete(IN pGuidDocument VARCHAR(64), IN RelatedGuidDocuments LONGTEXT)
BEGIN
    DELETE r FROM DocumentReferences r
    WHERE r.Guid_Exp = TRIM(pGuidDocument) AND FIND_IN_SET(r.Guid_Rel, REPLACE(RelatedGuidDocuments, ' ', '')) > 0;
    SELECT IF(ROW_COUNT() > 0, 1, 0) AS result;
END
GO

-- The paged search of the documents related to guidAssociated (DataContext.GetDataQuery with
-- guidAssociated): the rows of queryMain ([HHHH].dbo. = this database) whose GuidDocument is
-- referred to by guidAssociated or refers to it (DocumentReferences of the company's
-- DB_OthersMetadata, where Reference_Create writes), as the columns fieldsQuery of A numbered
-- by sortQuery; the page rowStart..rowEnd in row-number order, and the count of all in totalReg.
CREATE OR REPLACE PROCEDURE GetDatasAssociated(IN guidCompany VARCHAR(64), IN guidAssociated VARCHAR(64),
    IN queryMain LONGTEXT, IN fieldsQuery LONGTEXT, IN rowStart INT, IN rowEnd INT, IN sortQuery LONGTEXT,
    OUT totalReg INT)
BEGIN
    DECLARE refs, related, fromRelated LONGTEXT;
    SET refs = CONCAT('`', REPLACE(COALESCE((SELECT i.DB_OthersMetadata FROM DB_Directory.IndexMetadata i
        WHERE i.GuidCompany = TRIM(guidCompany) LIMIT 1), DATABASE()), '`', '``'), '`.DocumentReferences');
    SET related = CONCAT('SELECT r.Guid_Rel FROM ', refs, ' r WHERE r.Guid_Exp = ', QUOTE(TRIM(guidAssociated)),
        ' UNION SELECT r.Guid_Exp FROM ', refs, ' r WHERE r.Guid_Rel = ', QUOTE(TRIM(guidAssociated)));
    SET fromRelated = CONCAT(' FROM (', fnAdaptTSql(REPLACE(queryMain, '[HHHH].dbo.', '')), ') A WHERE A.GuidDocument IN (', related, ')');
    SET @getAssociatedSql = CONCAT('SELECT * FROM (SELECT ', fnAdaptTSql(fieldsQuery), ', ', fnAdaptTSql(sortQuery), fromRelated,
        ') x WHERE x.rownumber BETWEEN ', rowStart, ' AND ', rowEnd, ' ORDER BY x.rownumber');
    PREPARE getAssociated FROM @getAssociatedSql;
    EXECUTE getAssociated;
    DEALLOCATE PREPARE getAssociated;
    SET @rowCount = 0;
    SET @getAssociatedSql = CONCAT('SELECT COUNT(*) INTO @rowCount', fromRelated);
    PREPARE getAssociated FROM @getAssociatedSql;
    EXECUTE getAssociated;
    DEALLOCATE PREPARE getAssociated;
    SET totalReg = @rowCount;
END
GO

-- == Backup and restore (issue 6) ==
-- The documents of this database as a backup keeps them (BackupStorage): the Metadata XML
-- whole, which spAddDocumento reads back on restore, then the application fields, which
-- Document_Update writes back.
CREATE OR REPLACE PROCEDURE spGetBackupDocuments()
BEGIN
    SELECT d.GuidDocument, d.Type, DATE_FORMAT(d.TimeStamp, '%Y-%m-%d %H:%i:%s') AS TimeStamp, d.MetadataXml,
        d.MetadataEstatusApp, d.UserResponsibleApp, d.ReferenceApp, d.NotesApp, d.ProcessApp, d.NoPaymentStatusapp,
        d.StartPeriodDate, d.EndPeriodDate, d.Period, d.Year, d.TotalPayRoll, d.SalaryType, d.ClaveDescripcion,
        d.Validez, d.CancelDate, d.CancelStatus
    FROM Documents d
    ORDER BY d.GuidDocument;
END
GO

-- The references of this database for a backup, named as the parameters of Reference_Create,
-- which writes them back on restore.
CREATE OR REPLACE PROCEDURE spGetBackupReferences()
BEGIN
    SELECT r.Guid_Exp AS GuidRel, r.Guid_Rel AS RelatedGuidDocuments, r.ApplicationType_Exp AS ApplicationType,
        r.Type_Exp AS TipoDoc, r.Fecha_Exp AS Fecha, r.Comment_Exp AS Comment, r.Tipo, r.Subtipo, r.Ejercicio,
        r.Periodo, r.Numero, r.Subtiponumero, r.Cuenta, r.Folio, r.Responsable
    FROM DocumentReferences r
    ORDER BY r.IdReference;
END
GO
