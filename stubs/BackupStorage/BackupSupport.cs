// Stand-in for the BackupStorage library: what a backup and its restore share (the backup zip,
// its control document, the company's connections and the progress of a run).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon.semaphore;
using DSLCommon.SQLStorage;
using DSLCommon.SQLStorage.Entities;
using SaciReferences.ConfigurationServices;

namespace BackupStorage
{
    /// <summary>
    /// controlDocument.json, at the root of a backup zip.
    /// </summary>
    public class ControlDocument
    {
        public string GuidCompany { get; set; }
        public string StorageType { get; set; }
        public string BackupName { get; set; }
        public string Date { get; set; }
        public bool BackupFSD { get; set; }
        public bool BackupFSO { get; set; }
        public List<BackupEntry> Documents { get; set; } = new List<BackupEntry>();
        public List<BackupReference> References { get; set; } = new List<BackupReference>();
    }

    /// <summary>
    /// One backed-up document: its database (DOCUMENT or OTHER), its Metadata XML (entry
    /// docs/&lt;guid&gt;.xml), its file (entry files/&lt;guid&gt;/&lt;name&gt;, none when it had no file) and
    /// the application fields that hold a value (column name and value).
    /// </summary>
    public class BackupEntry
    {
        public string GuidDocument { get; set; }
        public string DataBase { get; set; }
        public string Type { get; set; }
        public string TimeStamp { get; set; }
        public string Metadata { get; set; }
        public string File { get; set; }
        public string FileName { get; set; }
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One reference of a metadata database (DOCUMENT or OTHER): its values that are set, named
    /// as the parameters of Reference_Create.
    /// </summary>
    public class BackupReference
    {
        public string DataBase { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public static class BackupSupport
    {
        public const string ControlDocumentName = "controlDocument.json";

        /// <summary>
        /// The zip of a backup in &lt;indexLocationPath&gt;/respaldos (".zip" added when missing), or null
        /// when the name is empty or leads out of that folder.
        /// </summary>
        public static string ZipPath(string backupName)
        {
            if (string.IsNullOrWhiteSpace(backupName))
            {
                return null;
            }
            string folder = Path.Combine((string)new ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "indexLocationPath"), "respaldos");
            string path = Path.Combine(folder, backupName.EndsWith(".zip") ? backupName : backupName + ".zip");
            return IsInside(folder, path) ? Path.GetFullPath(path) : null;
        }

        public static bool IsInside(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// The company's connections, as the service cached them (spGetDD) before starting the run.
        /// </summary>
        public static DbConnectionString Connections(string guidCompany)
        {
            DbConnectionString connections = ProviderConnectionString.getConnectionStringCompany(guidCompany);
            if (connections == null)
            {
                throw new InvalidOperationException("No hay conexiones para la empresa " + guidCompany);
            }
            return connections;
        }

        /// <summary>
        /// Writes the progress of a run (done of total documents) to the process monitor and to the
        /// process dictionary; a finished run is written as 100, which ends it.
        /// </summary>
        public static void Progress(string guidCompany, string guidProcess, ProviderProcess process, string status, int done, int total, bool finished)
        {
            int percentage = finished ? 100 : (total == 0 ? 0 : Math.Min(99, done * 100 / total));
            Monitor(guidCompany, guidProcess, process, status, percentage, done, total, status);
            ProviderDictionary.setValueDictionaryProcess(guidCompany, finished ? "100|" + done + "|" + total + "|||" : percentage + "|||||", process, guidProcess);
        }

        /// <summary>
        /// Ends a run with an error: the dictionary first (so the run ends even when the monitor
        /// cannot be written), then the monitor.
        /// </summary>
        public static void Fail(string guidCompany, string guidProcess, ProviderProcess process, int done, int total, string message)
        {
            ProviderDictionary.setValueDictionaryProcess(guidCompany, "0|0|0|||" + message, process, guidProcess);
            SaciLog.Logger.Write(new SaciLog.LogEntry(process + " " + guidCompany + " - Error: " + message, "Trace", 0, 1, SaciLog.TraceEventType.Critical, "BackupStorage"));
            try
            {
                Monitor(guidCompany, guidProcess, process, "Error", total == 0 ? 0 : done * 100 / total, done, total, message);
            }
            catch (Exception e)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry("BackupStorage - Error: " + e.Message, "Trace", 0, 1, SaciLog.TraceEventType.Critical, "BackupStorage"));
            }
        }

        private static void Monitor(string guidCompany, string guidProcess, ProviderProcess process, string status, int percentage, int done, int total, string description)
        {
            List<IDataParameter> parameters = new List<IDataParameter>
            {
                new SqlParameter("@GuidCompany", guidCompany),
                new SqlParameter("@GuidControl", guidProcess),
                new SqlParameter("@Percentage", percentage),
                new SqlParameter("@ID_Process", (int)process),
                new SqlParameter("@ProcessDescription", description.Length > 500 ? description.Substring(0, 500) : description),
                new SqlParameter("@StatusProcess", status),
                new SqlParameter("@TotalExtracted", done),
                new SqlParameter("@TotalDocs", total)
            };
            SqlExecuter.Instance.ExecuteNonQuery("spProcessMonitorDocs", parameters, SqlExecuter.Instance.CreateConnectionString("DB_Directory"));
        }
    }
}
