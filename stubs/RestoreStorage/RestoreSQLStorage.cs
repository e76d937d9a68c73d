// Stand-in for the RestoreStorage library: restores a company's documents from a backup zip.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BackupStorage;
using ContentManager;
using ContentManager.Entities;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon.semaphore;
using DSLCommon.SQLStorage.Entities;
using Ionic.Zip;
using Newtonsoft.Json;
using SaciReferences.ConfigurationServices;

namespace RestoreStorage
{
    /// <summary>
    /// Restores the zips that BackupStorage writes in &lt;indexLocationPath&gt;/respaldos.
    /// </summary>
    public class RestoreSQLStorage
    {
        /// <summary>
        /// Extracts the backup into destFolder (emptied first when overwrite is set). False when the
        /// name leads out of respaldos, the zip is missing or unreadable, has no controlDocument.json,
        /// or an entry would land outside destFolder.
        /// </summary>
        public bool extractFile(string backupName, string destFolder, bool overwrite)
        {
            try
            {
                string zipPath = BackupSupport.ZipPath(backupName);
                if (zipPath == null || !File.Exists(zipPath))
                {
                    return false;
                }
                using (ZipFile zip = ZipFile.Read(zipPath))
                {
                    if (!zip.ContainsEntry(BackupSupport.ControlDocumentName)
                        || zip.Any(e => !BackupSupport.IsInside(destFolder, Path.Combine(destFolder, e.FileName))))
                    {
                        return false;
                    }
                    if (overwrite && Directory.Exists(destFolder))
                    {
                        Directory.Delete(destFolder, true);
                    }
                    Directory.CreateDirectory(destFolder);
                    zip.ExtractAll(destFolder, overwrite ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw);
                }
                return true;
            }
            catch (Exception e)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry("extractFile - Error: " + e.Message, "Trace", 0, 1, SaciLog.TraceEventType.Error, "RestoreSQL"));
                return false;
            }
        }

        public string getContentFile(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Puts every document of the backup back into the company's databases (replacing the one of
        /// the same GuidDocument): its Metadata XML through spAddDocumento, its application fields through
        /// Document_Update, its file through the ContentManager; then the references through
        /// Reference_Create. The progress goes under guidProcess; the run ends at 100 or with the error.
        /// The company was already checked against the backup (isMandatory) by the caller.
        /// </summary>
        public void restoreSQL(string guidProcess, string guidCompany, string backupName, bool isMandatory)
        {
            int done = 0;
            int total = 0;
            int failed = 0;
            int failedReferences = 0;
            int references = 0;
            try
            {
                string zipPath = BackupSupport.ZipPath(backupName);
                if (zipPath == null || !File.Exists(zipPath))
                {
                    throw new FileNotFoundException("No se encontró el respaldo " + backupName);
                }
                DbConnectionString connections = BackupSupport.Connections(guidCompany);
                IContentManager content = new ContentManager.ContentManager();
                using (ZipFile zip = ZipFile.Read(zipPath))
                {
                    ControlDocument control = JsonConvert.DeserializeObject<ControlDocument>(new StreamReader(zip[BackupSupport.ControlDocumentName].OpenReader()).ReadToEnd());
                    total = control.Documents.Count;
                    BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.RESTORE, "Restore", 0, total, false);
                    foreach (BackupEntry entry in control.Documents)
                    {
                        try
                        {
                            failed += restoreDocument(zip, entry, guidCompany, connections, content) ? 0 : 1;
                        }
                        catch (Exception e)
                        {
                            failed++;
                            SaciLog.Logger.Write(new SaciLog.LogEntry("restoreSQL " + entry.GuidDocument + " - Error: " + e.Message, "Trace", 0, 1, SaciLog.TraceEventType.Error, "RestoreSQL"));
                        }
                        done++;
                        BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.RESTORE, "Restore", done, total, false);
                    }
                    references = control.References.Count;
                    foreach (BackupReference reference in control.References)
                    {
                        DataTable result = SqlExecuter.Instance.ExecuteStoredProcWithResults(ConfigurationManager.AppSettings["Reference.Create"], Parameters(reference.Values),
                            Database(reference.DataBase, connections));
                        failedReferences += result.Rows.Count > 0 && result.Rows[0][0].ToString() == "1" ? 0 : 1;
                    }
                }
                if (failed > 0 || failedReferences > 0)
                {
                    throw new InvalidOperationException(string.Format("No se restauraron {0} de {1} documentos y {2} de {3} referencias", failed, total, failedReferences, references));
                }
                BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.RESTORE, "Restore", done, total, true);
            }
            catch (Exception e)
            {
                BackupSupport.Fail(guidCompany, guidProcess, ProviderProcess.RESTORE, done, total, e.Message);
            }
            // The caller's extraction (<indexLocationPath>/<guid>_SQL/tmp_<guid>) is no longer needed.
            string extracted = Path.Combine((string)new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "indexLocationPath"), guidCompany + "_SQL");
            if (Directory.Exists(extracted))
            {
                Directory.Delete(extracted, true);
            }
        }

        private static bool restoreDocument(ZipFile zip, BackupEntry entry, string guidCompany, DbConnectionString connections, IContentManager content)
        {
            string database = Database(entry.DataBase, connections);
            List<IDataParameter> parameters = new List<IDataParameter>
            {
                new SqlParameter("@pXmlFile", new StreamReader(zip[entry.Metadata].OpenReader()).ReadToEnd()),
                new SqlParameter("@pDeleteDocument", 1),
                new SqlParameter("@pSobreEscribe", 1)
            };
            DataTable result = SqlExecuter.Instance.ExecuteStoredProcWithResults(ConfigurationManager.AppSettings["spAddDocumento"], parameters, database);
            if (result.Rows.Count == 0 || result.Rows[0][0].ToString() != "2")
            {
                return false;
            }
            if (entry.Fields.Count > 0)
            {
                List<IDataParameter> fields = Parameters(entry.Fields);
                fields.Add(new SqlParameter("@GuidDocument", entry.GuidDocument));
                // 2: updated; 3: the document already held those values.
                string updated = SqlExecuter.Instance.ExecuteStoredProcWithResults(ConfigurationManager.AppSettings["Document.Update"], fields, database)
                    .Rows.Cast<DataRow>().Select(r => r[0].ToString()).FirstOrDefault();
                if (updated != "2" && updated != "3")
                {
                    return false;
                }
            }
            if (entry.File == null)
            {
                return true;
            }
            MemoryStream file = new MemoryStream();
            zip[entry.File].Extract(file);
            file.Position = 0;
            // The kind of file is the leading letters of the document's type, as AddDocument writes it.
            string docType = Regex.Match(entry.Type, "^[a-zA-Z]*").Value.ToUpper();
            return content.writeContentDoc(guidCompany, entry.GuidDocument, entry.FileName, file, docType, entry.TimeStamp);
        }

        /// <summary>
        /// The connection of the metadata database a backup names (DOCUMENT or OTHER).
        /// </summary>
        private static string Database(string dataBase, DbConnectionString connections)
        {
            return dataBase == DBDocumentType.DOCUMENT.ToString() ? connections.documentMetadata : connections.otherMetadata;
        }

        /// <summary>
        /// One procedure parameter per value, named "@" and its key.
        /// </summary>
        private static List<IDataParameter> Parameters(Dictionary<string, string> values)
        {
            return values.Select(v => (IDataParameter)new SqlParameter("@" + v.Key, v.Value)).ToList();
        }
    }
}
