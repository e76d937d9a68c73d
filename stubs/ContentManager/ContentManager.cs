// Stand-in for the ContentManager library: keeps the file bytes in the company's content database.
using System;
using System.Collections.Generic;
using System.IO;
using ContentManager.Entities;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon.SQLStorage;
using DSLCommon.SQLStorage.Entities;
using MySqlConnector;

namespace ContentManager
{
    /// <summary>
    /// One row per document in the Contents table (template Content) of document_&lt;guid&gt;_content or
    /// other_&lt;guid&gt;_content: the kinds XML, PDF, TIF and COMP go to the first, every other kind to
    /// the second (SqlConnector.getBDDocumentType), as their metadata does.
    /// </summary>
    public class ContentManager : IContentManager
    {
        public IEnumerable<ContentDocument> getContentDocs(string guidCompany, List<DocumentSearch> documents)
        {
            List<ContentDocument> result = new List<ContentDocument>();
            foreach (DocumentSearch search in documents)
            {
                using (MySqlConnection conn = Open(guidCompany, search.dbDocumentType))
                using (MySqlCommand cmd = new MySqlCommand("SELECT FileName, ContentType, Content FROM Contents WHERE GuidDocument = @guid", conn))
                {
                    cmd.Parameters.AddWithValue("@guid", search.guidDocument);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result.Add(new ContentDocument
                            {
                                guidDocument = search.guidDocument,
                                filename = reader.GetString(0),
                                contentType = reader.GetString(1),
                                content = new MemoryStream((byte[])reader.GetValue(2))
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes (or replaces) the file of a document; docType is the kind of document (XML, PDF, FACTURA, ...).
        /// </summary>
        public bool writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream content, string docType, string timestamp)
        {
            MemoryStream bytes = new MemoryStream();
            content.CopyTo(bytes);
            using (MySqlConnection conn = Open(guidCompany, DatabaseOf(docType)))
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO Contents (GuidDocument, FileName, DocType, ContentType, TimeStamp, Content) " +
                "VALUES (@guid, @name, @docType, @contentType, @timestamp, @content) " +
                "ON DUPLICATE KEY UPDATE FileName = VALUES(FileName), DocType = VALUES(DocType), " +
                "ContentType = VALUES(ContentType), TimeStamp = VALUES(TimeStamp), Content = VALUES(Content)", conn))
            {
                DateTime stamp;
                cmd.Parameters.AddWithValue("@guid", guidDocument);
                cmd.Parameters.AddWithValue("@name", fileName);
                cmd.Parameters.AddWithValue("@docType", docType);
                cmd.Parameters.AddWithValue("@contentType", ContentTypeOf(fileName));
                cmd.Parameters.AddWithValue("@timestamp", DateTime.TryParse(timestamp, out stamp) ? (object)stamp : DBNull.Value);
                cmd.Parameters.AddWithValue("@content", bytes.ToArray());
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Deletes the file of a document; the row goes whether or not physical is set.
        /// </summary>
        public bool deleteContentDoc(string guidCompany, string guidDocument, string docType, bool physical)
        {
            using (MySqlConnection conn = Open(guidCompany, DatabaseOf(docType)))
            using (MySqlCommand cmd = new MySqlCommand("DELETE FROM Contents WHERE GuidDocument = @guid", conn))
            {
                cmd.Parameters.AddWithValue("@guid", guidDocument);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        private static DBDocumentType DatabaseOf(string docType)
        {
            string database = SqlConnector.getBDDocumentType(docType);
            return database.Equals(string.Empty) ? DBDocumentType.OTHER : (DBDocumentType)Enum.Parse(typeof(DBDocumentType), database, true);
        }

        /// <summary>
        /// The company's content database of that kind: from the connections cached for the company,
        /// or by its name when they are not (InsertContent does not load them).
        /// </summary>
        private static MySqlConnection Open(string guidCompany, DBDocumentType type)
        {
            DbConnectionString company = ProviderConnectionString.getConnectionStringCompany(guidCompany);
            string connection = company != null ? (type == DBDocumentType.DOCUMENT ? company.documentContent : company.otherContent) : string.Empty;
            if (connection.Equals(string.Empty))
            {
                connection = SqlExecuter.Instance.CreateConnectionString(string.Format("{0}_{1}_content", type.ToString().ToLower(), guidCompany.ToLower()));
            }
            MySqlConnection conn = new MySqlConnection(connection);
            conn.Open();
            return conn;
        }

        private static string ContentTypeOf(string fileName)
        {
            switch (Path.GetExtension(fileName ?? string.Empty).ToLower())
            {
                case ".xml": return "text/xml";
                case ".pdf": return "application/pdf";
                case ".zip": return "application/zip";
                case ".tif":
                case ".tiff": return "image/tiff";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }
    }
}
