// Stand-in for the Migrador library: moves a company's Lucene index into its SQL databases.
//
// The index of a company is the folder <working path>/<company guid>: its ism.bak (the company
// and its member tags, see Helper/ISMBakHelper.cs) and docs/ (subfolders included), one file per
// document holding its Metadata XML as Storage serialises it (DSLCommon.Serializer of
// DSLCommon.Metadata: GuidDocument, Type, Hash, TimeStamp and the Document with its Body).
// Each file, in name order, goes through spAddDocumento into the company's metadata database of
// its type (the leading letters of Metadata.Type, as AddDocument reads its document type) and its
// file through the ContentManager; DB_Directory keeps the run (CommonDB.sql, "Migration log"):
// the header row, one log row per file, the totals, the progress and the duplicated UUIDs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon;
using DSLCommon.Parameters;
using DSLCommon.semaphore;
using DSLCommon.SQLStorage;
using Migrador.Helper;
using MySqlConnector;

namespace Migrador
{
    public partial class Migrador
    {
        /// <summary>
        /// The GuidDocument of a log row whose file did not become a document.
        /// </summary>
        private const string NoDocument = "00000000-0000-0000-0000-000000000000";

        private class Run
        {
            public string guidCompany;
            public ManualResetEventSlim done = new ManualResetEventSlim(false);
        }

        // process guid -> the run that is migrating
        private static readonly ConcurrentDictionary<string, Run> running =
            new ConcurrentDictionary<string, Run>(StringComparer.OrdinalIgnoreCase);

        private readonly InputDataMigrate _data;
        private readonly string _indexPath;
        private readonly bool _removeIndex;
        private readonly string _directory = SqlExecuter.Instance.CreateConnectionString("DB_Directory");
        private string _guidProcess;

        public Migrador()
        {
        }

        /// <param name="indexPath">the folder that holds the companies' indexes</param>
        /// <param name="removeIndex">delete the company's index folder once all of it is migrated</param>
        public Migrador(InputDataMigrate data, string indexPath, string guidProcess, bool removeIndex)
        {
            _data = data;
            _indexPath = Path.Combine(indexPath, data.guidempresa);
            _guidProcess = guidProcess;
            _removeIndex = removeIndex;
        }

        /// <summary>
        /// Migrates every file of the index, a cancelled run stops before its next file. A run ends
        /// with its final value in the process registry ("0|0|0|||", plus the message of the error
        /// that stopped it, which is thrown again). While it runs it holds the company's
        /// exclusive lock, which its caller took.
        /// </summary>
        /// <param name="fromBackup">the index was found in the backup folder (the working path already points there)</param>
        public void Migrate(string guidProcess, bool fromBackup)
        {
            _guidProcess = guidProcess;
            string company = _data.guidempresa;
            Run run = new Run { guidCompany = company };
            running[guidProcess] = run;
            bool started = false;
            bool cancelled = false;
            string error = string.Empty;
            try
            {
                ISMBakHelper ism = new ISMBakHelper(Path.Combine(_indexPath, "ism.bak"));
                Dictionary<string, string> tags = ism.getMemberTagsNode2();
                string rfc = !string.IsNullOrEmpty(_data.rfc) ? _data.rfc : tags.Where(t => t.Key.Equals("RFC")).Select(t => t.Value).FirstOrDefault();
                string alias = tags.Where(t => t.Key.Equals("Alias")).Select(t => t.Value).FirstOrDefault();
                string[] files = Directory.GetFiles(Path.Combine(_indexPath, "docs"), "*", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();

                DataTable databases = SqlExecuter.Instance.ExecuteStoredProcWithResults("spGetDD",
                    new List<IDataParameter> { new SqlParameter("@pGuid", company) }, _directory);
                if (databases.Rows.Count == 0)
                {
                    throw new Exception(string.Format("La empresa {0} no está registrada", company));
                }

                directory("spMigradorStart", new SqlParameter("@GuidControl", guidProcess), new SqlParameter("@GuidCompany", company),
                    new SqlParameter("@ProcessType", (int)ProcessType.Migration), new SqlParameter("@RFC", rfc),
                    new SqlParameter("@Alias", alias), new SqlParameter("@TotalFiles", files.Length));
                started = true;
                foreach (string file in files)
                {
                    if (CancellationHelper.isCancelled(guidProcess))
                    {
                        cancelled = true;
                        break;
                    }
                    migrateFile(file, company, databases.Rows[0]);
                }
                if (_removeIndex && !cancelled)
                {
                    Directory.Delete(_indexPath, true);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                throw;
            }
            finally
            {
                try
                {
                    if (started)
                    {
                        directory("spMigradorEnd", new SqlParameter("@GuidControl", guidProcess), new SqlParameter("@Cancelled", cancelled ? 1 : 0));
                    }
                }
                catch (Exception e)
                {
                    error = error.Length > 0 ? error : e.Message;
                }
                ProviderDictionary.setValueDictionaryProcess(company, "0|0|0|||" + error, ProviderProcess.Migration, guidProcess);
                ProviderLock.setExclusiveProcess(company, ProviderProcess.Migration);
                CancellationHelper.removeCancellation(guidProcess);
                Run removed;
                running.TryRemove(guidProcess, out removed);
                run.done.Set();
            }
        }

        /// <summary>
        /// Asks the company's running migration to stop and waits (up to a minute) until it has
        /// stopped. False when no such migration runs or it did not stop in time.
        /// </summary>
        public bool cancelMigrate(string guidCompany, string guidProcess)
        {
            Run run;
            if (guidProcess == null || !running.TryGetValue(guidProcess, out run)
                || !string.Equals(run.guidCompany, guidCompany, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            CancellationHelper.cancel(guidProcess);
            return run.done.Wait(TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Stores one file and logs it: converted; not converted with the reason (a file that is
        /// not a Metadata document, a document refused or already stored); or a duplicated UUID,
        /// recorded with the guid of the file's document and the guid of the stored one. Errors
        /// of the databases stop the run.
        /// </summary>
        private void migrateFile(string file, string company, DataRow databases)
        {
            Metadata metadata;
            DSLCommon.Document document;
            ContentManager.DocumentType kind;
            byte[] content;
            string extension = "xml";
            try
            {
                metadata = Serializer.DeserializeObject<Metadata>(File.ReadAllText(file));
                Guid guid;
                if (!Guid.TryParse(metadata.GuidDocument, out guid) || metadata.Document == null)
                {
                    throw new Exception("no tiene GuidDocument o Document");
                }
                metadata.GuidDocument = guid.ToString();
                document = Serializer.DeserializeObject<DSLCommon.Document>(metadata.Document.OuterXml);
                kind = (ContentManager.DocumentType)Enum.Parse(typeof(ContentManager.DocumentType),
                    Regex.Match(metadata.Type.ToString(), "^[a-zA-Z]*").Value.ToUpper());
                if (document.Body != null && document.Body.LocalName == "string")
                {
                    content = Convert.FromBase64String(document.Body.InnerText);
                    extension = document.Type.ToString().ToLower();
                }
                else
                {
                    content = Encoding.UTF8.GetBytes(document.Body == null ? string.Empty : document.Body.OuterXml);
                }
            }
            catch (Exception e)
            {
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                }
                log(file, NoDocument, false, "El archivo no es un documento válido: " + e.Message);
                return;
            }

            string database = SqlConnector.getBDDocumentType(kind.ToString()) == "DOCUMENT"
                ? databases["DB_DocumentsMetadata"].ToString() : databases["DB_OthersMetadata"].ToString();
            DataTable added = SqlExecuter.Instance.ExecuteStoredProcWithResults(
                System.Configuration.ConfigurationManager.AppSettings["spAddDocumento"],
                new List<IDataParameter>
                {
                    new SqlParameter("@pXmlFile", Serializer.SerializeObject<Metadata>(metadata)),
                    new SqlParameter("@pDeleteDocument", 0),
                    new SqlParameter("@pSobreEscribe", 0)
                },
                SqlExecuter.Instance.CreateConnectionString(database));
            string result = added.Rows.Count > 0 ? added.Rows[0][0].ToString() : string.Empty;
            if (result == "2")
            {
                new ContentManager.ContentManager().writeContentDoc(company, metadata.GuidDocument, metadata.GuidDocument + "." + extension,
                    new MemoryStream(content), kind.ToString(), metadata.TimeStamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                log(file, metadata.GuidDocument, true, null);
                return;
            }

            string uuid = uuidOf(document.Body);
            string inDatabase = result == "1" && uuid != null ? documentWithUuid(database, uuid, metadata.GuidDocument) : null;
            Guid uuidGuid;
            if (inDatabase != null && Guid.TryParse(uuid, out uuidGuid))
            {
                log(file, NoDocument, false, string.Format("UUID duplicado {0}: el documento {1} no se convirtió, el documento {2} ya tiene ese UUID",
                    uuid, metadata.GuidDocument, inDatabase));
                directory("spMigradorDuplicado", new SqlParameter("@GuidProcess", _guidProcess),
                    new SqlParameter("@GuidDocumentDuplicado", metadata.GuidDocument), new SqlParameter("@GuidDocumentInDB", inDatabase),
                    new SqlParameter("@UUID", uuidGuid.ToString()));
            }
            else if (result == "1")
            {
                log(file, NoDocument, false, string.Format("El documento {0} ya existe", metadata.GuidDocument));
            }
            else
            {
                log(file, NoDocument, false, string.Format("El documento {0} no se pudo guardar (resultado {1})", metadata.GuidDocument, result));
            }
        }

        private void log(string file, string guidDocument, bool converted, string error)
        {
            directory("spMigradorLog", new SqlParameter("@GuidProcess", _guidProcess), new SqlParameter("@FileName", Path.GetFileName(file)),
                new SqlParameter("@GuidDocument", guidDocument), new SqlParameter("@Converted", converted ? 1 : 0),
                new SqlParameter("@ErrorMessage", error));
        }

        private void directory(string procedure, params SqlParameter[] parameters)
        {
            SqlExecuter.Instance.ExecuteNonQuery(procedure, parameters.Cast<IDataParameter>().ToList(), _directory);
        }

        /// <summary>
        /// The UUID of the fiscal stamp (TimbreFiscalDigital) of a CFDI or retenciones body, or null.
        /// </summary>
        private static string uuidOf(XmlElement body)
        {
            XmlElement stamp = body == null ? null
                : body.SelectSingleNode("descendant-or-self::*[local-name()='TimbreFiscalDigital']") as XmlElement;
            string uuid = stamp == null ? string.Empty : (stamp.HasAttribute("UUID") ? stamp.GetAttribute("UUID") : stamp.GetAttribute("uuid"));
            return uuid.Trim().Length > 0 ? uuid.Trim() : null;
        }

        /// <summary>
        /// The guid of another document of that metadata database that has the UUID, or null.
        /// </summary>
        private static string documentWithUuid(string database, string uuid, string guidDocument)
        {
            using (MySqlConnection conn = new MySqlConnection(SqlExecuter.Instance.CreateConnectionString(database)))
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT GuidDocument FROM Documents WHERE (UUID = @uuid OR UUIDRetenciones = @uuid) AND GuidDocument <> @guid LIMIT 1", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@uuid", uuid);
                cmd.Parameters.AddWithValue("@guid", guidDocument);
                return cmd.ExecuteScalar() as string;
            }
        }
    }
}
