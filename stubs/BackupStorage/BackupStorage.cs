// Stand-in for the BackupStorage library: backs up a company's documents into one zip.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ContentManager;
using ContentManager.Entities;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon.semaphore;
using DSLCommon.SQLStorage.Entities;
using Ionic.Zip;
using Newtonsoft.Json;

namespace BackupStorage
{
    public class BackupStorage
    {
        /// <summary>
        /// Writes &lt;indexLocationPath&gt;/respaldos/&lt;backupName&gt;.zip with the documents of the company's
        /// document_ databases (backupFSD) and other_ databases (backupFSO): per document its Metadata
        /// XML and its file, and controlDocument.json listing them with their application fields and
        /// the references of those databases. The progress goes under guidProcess; the run ends at
        /// 100 or with the error.
        /// </summary>
        public void backupProcess(string guidCompany, string guidProcess, string backupName, bool backupFSD, bool backupFSO)
        {
            int done = 0;
            int total = 0;
            string partial = null;
            try
            {
                string zipPath = BackupSupport.ZipPath(backupName);
                if (zipPath == null)
                {
                    throw new ArgumentException("El nombre del respaldo es invalido");
                }
                DbConnectionString connections = BackupSupport.Connections(guidCompany);
                BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.Backup, "Backup", 0, 0, false);

                List<KeyValuePair<DBDocumentType, DataRow>> rows = new List<KeyValuePair<DBDocumentType, DataRow>>();
                List<BackupReference> references = new List<BackupReference>();
                void read(DBDocumentType type, string connection)
                {
                    rows.AddRange(Rows("spGetBackupDocuments", connection).Select(r => new KeyValuePair<DBDocumentType, DataRow>(type, r)));
                    references.AddRange(Rows("spGetBackupReferences", connection).Select(r => new BackupReference { DataBase = type.ToString(), Values = Values(r, 0) }));
                }
                if (backupFSD)
                {
                    read(DBDocumentType.DOCUMENT, connections.documentMetadata);
                }
                if (backupFSO)
                {
                    read(DBDocumentType.OTHER, connections.otherMetadata);
                }
                total = rows.Count;

                ControlDocument control = new ControlDocument
                {
                    GuidCompany = guidCompany,
                    StorageType = "SQL",
                    BackupName = backupName,
                    Date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    BackupFSD = backupFSD,
                    BackupFSO = backupFSO,
                    References = references
                };
                IContentManager content = new ContentManager.ContentManager();
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
                partial = zipPath + "." + guidProcess + ".tmp";
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(partial)))
                {
                    zip.AlternateEncoding = Encoding.UTF8;
                    zip.AlternateEncodingUsage = ZipOption.AsNecessary;
                    zip.EnableZip64 = Zip64Option.AsNecessary;
                    foreach (KeyValuePair<DBDocumentType, DataRow> row in rows)
                    {
                        BackupEntry entry = new BackupEntry
                        {
                            GuidDocument = row.Value["GuidDocument"].ToString(),
                            DataBase = row.Key.ToString(),
                            Type = row.Value["Type"].ToString(),
                            TimeStamp = row.Value["TimeStamp"].ToString(),
                            // The application fields follow GuidDocument, Type, TimeStamp and MetadataXml.
                            Fields = Values(row.Value, 4)
                        };
                        entry.Metadata = "docs/" + entry.GuidDocument + ".xml";
                        Write(zip, entry.Metadata, new MemoryStream(Encoding.UTF8.GetBytes(row.Value["MetadataXml"].ToString())));

                        ContentDocument file = content.getContentDocs(guidCompany, new List<DocumentSearch>
                        {
                            new DocumentSearch { guidDocument = entry.GuidDocument, dbDocumentType = row.Key }
                        }).FirstOrDefault();
                        if (file != null)
                        {
                            entry.FileName = Path.GetFileName(file.filename);
                            entry.File = "files/" + entry.GuidDocument + "/" + entry.FileName;
                            Write(zip, entry.File, file.content);
                        }
                        control.Documents.Add(entry);
                        done++;
                        BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.Backup, "Backup", done, total, false);
                    }
                    Write(zip, BackupSupport.ControlDocumentName, new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(control, Formatting.Indented))));
                }
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                File.Move(partial, zipPath);
                BackupSupport.Progress(guidCompany, guidProcess, ProviderProcess.Backup, "Backup", done, total, true);
            }
            catch (Exception e)
            {
                BackupSupport.Fail(guidCompany, guidProcess, ProviderProcess.Backup, done, total, e.Message);
                if (partial != null)
                {
                    File.Delete(partial);
                }
            }
        }

        /// <summary>
        /// The rows of a metadata database's backup procedure: spGetBackupDocuments (GuidDocument, Type,
        /// TimeStamp, MetadataXml and the application fields of every document) or spGetBackupReferences.
        /// </summary>
        private static IEnumerable<DataRow> Rows(string procedure, string connection)
        {
            return SqlExecuter.Instance.ExecuteStoredProcWithResults(procedure, new List<IDataParameter>(), connection).Rows.Cast<DataRow>();
        }

        /// <summary>
        /// The columns of a row from the index first on that hold a value, by name.
        /// </summary>
        private static Dictionary<string, string> Values(DataRow row, int first)
        {
            return row.Table.Columns.Cast<DataColumn>().Skip(first).Where(c => row[c] != DBNull.Value)
                .ToDictionary(c => c.ColumnName, c => row[c].ToString());
        }

        private static void Write(ZipOutputStream zip, string name, Stream data)
        {
            zip.PutNextEntry(name);
            data.CopyTo(zip);
        }
    }
}
