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
