// Stand-in for the DSLCommon library: the in-memory cache of connection strings.
using System;
using System.Collections.Generic;
using DSLCommon.SQLStorage.Entities;

namespace DSLCommon.SQLStorage
{
    /// <summary>
    /// Connection strings by key (case-insensitive): the special keys "db_directory" and "master"
    /// hold one string each, a company guid holds its four databases.
    /// </summary>
    public static class ProviderConnectionString
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, DbConnectionString> connections =
            new Dictionary<string, DbConnectionString>(StringComparer.OrdinalIgnoreCase);

        public static string getConnectionStringSpecial(string key)
        {
            lock (sync)
            {
                DbConnectionString conn;
                if (key == null || !connections.TryGetValue(key, out conn))
                {
                    return string.Empty;
                }
                return !string.IsNullOrEmpty(conn.dbDirectory) ? conn.dbDirectory : conn.master ?? string.Empty;
            }
        }

        public static DbConnectionString getConnectionStringCompany(string guidCompany)
        {
            lock (sync)
            {
                DbConnectionString conn;
                return guidCompany != null && connections.TryGetValue(guidCompany, out conn) ? conn : null;
            }
        }

        public static void setConnectionString(string key, DbConnectionString connection)
        {
            lock (sync)
            {
                connections[key] = connection;
            }
        }
    }

    public static class SqlConnector
    {
        /// <summary>
        /// The company database ("DOCUMENT" or "OTHER") of a kind of document, from its leading letters:
        /// XML, PDF, TIF and COMP go to the document_ databases, every other kind to the other_ ones
        /// (as StoredProcOperations.getDBType); "" for no kind.
        /// </summary>
        public static string getBDDocumentType(string documentType)
        {
            string kind = System.Text.RegularExpressions.Regex.Match(documentType ?? string.Empty, "^[a-zA-Z]*").Value.ToUpperInvariant();
            if (kind.Length == 0)
            {
                return string.Empty;
            }
            return kind == "XML" || kind == "PDF" || kind == "TIF" || kind == "COMP" ? "DOCUMENT" : "OTHER";
        }
    }
}

namespace DSLCommon.SQLStorage.Entities
{
    public class DbConnectionString
    {
        public string dbDirectory { get; set; } = string.Empty;
        public string master { get; set; } = string.Empty;
        public string documentMetadata { get; set; } = string.Empty;
        public string documentContent { get; set; } = string.Empty;
        public string otherMetadata { get; set; } = string.Empty;
        public string otherContent { get; set; } = string.Empty;
    }
}
