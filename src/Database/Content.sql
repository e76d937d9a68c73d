-- Company template "Content" (template 5): the content databases of a company,
-- document_<guid>_content and other_<guid>_content. Applied by the ScriptApplier on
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
-- Contents: the file of each document (ContentManager): its bytes, the file name it is
-- downloaded with, its kind (DocType: the leading letters of the document type, as written) and
-- its MIME type.
CREATE TABLE IF NOT EXISTS Contents (
    GuidDocument VARCHAR(36) NOT NULL PRIMARY KEY,
    FileName VARCHAR(260) NOT NULL,
    DocType VARCHAR(64) NULL,
    ContentType VARCHAR(100) NOT NULL,
    TimeStamp DATETIME NULL,
    Content LONGBLOB NOT NULL
);
GO
