// Stand-in for the MergeContentManager library: moves the stored files of one company to another.
using System;
using System.Collections.Generic;
using DigitalStorage.SQL.QM.Execution;
using MySqlConnector;
using SaciLog;

namespace MergeContentManager
{
    /// <summary>
    /// Copies the files (Contents of the content databases, template Content) of the documents that
    /// the merge run guidProcess brought into the destination (DB_Directory.InternalMergeDocuments):
    /// each one into the destination's content database of the same kind, where it replaces the file
    /// of the destination's document that it overwrote. The source keeps its files, as it keeps its
    /// documents. The progress goes through SPUpdProgress (70 to 95 %, files copied); a failure sets
    /// the run in Error and answers false.
    /// </summary>
    public class MergeContent : IMergeContent
    {
        public bool moveContentDoc(string guidDestiny, string guidSource, string guidProcess, StorageType storageType)
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(SqlExecuter.Instance.CreateConnectionString("DB_Directory")))
                {
                    conn.Open();
                    string[] source = ContentDatabases(conn, guidSource);
                    string[] destiny = ContentDatabases(conn, guidDestiny);
                    List<KeyValuePair<string, string>> documents = new List<KeyValuePair<string, string>>();
                    using (MySqlCommand cmd = new MySqlCommand(
                        "SELECT GuidDocument, GuidDestiny FROM InternalMergeDocuments WHERE GuidProcess_Merge = @process ORDER BY GuidDocument", conn))
                    {
                        cmd.Parameters.AddWithValue("@process", guidProcess);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                documents.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
                            }
                        }
                    }
                    for (int i = 0; i < documents.Count; i++)
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            if (documents[i].Value != null && documents[i].Value != documents[i].Key)
                            {
                                Execute(conn, "DELETE FROM " + destiny[k] + ".Contents WHERE GuidDocument = @old", "@old", documents[i].Value);
                            }
                            Execute(conn, "INSERT INTO " + destiny[k] + ".Contents (GuidDocument, FileName, DocType, ContentType, TimeStamp, Content) " +
                                "SELECT c.GuidDocument, c.FileName, c.DocType, c.ContentType, c.TimeStamp, c.Content FROM " + source[k] + ".Contents c " +
                                "WHERE c.GuidDocument = @guid ON DUPLICATE KEY UPDATE FileName = VALUES(FileName), DocType = VALUES(DocType), " +
                                "ContentType = VALUES(ContentType), TimeStamp = VALUES(TimeStamp), Content = VALUES(Content)", "@guid", documents[i].Key);
                        }
                        Progress(conn, guidProcess, 70 + 25 * (i + 1) / documents.Count, "Merge", i + 1);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry("moveContentDoc - Error: " + ex.Message, "Trace", 0, 1, TraceEventType.Error, "MergeContentManager"));
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(SqlExecuter.Instance.CreateConnectionString("DB_Directory")))
                    {
                        conn.Open();
                        Progress(conn, guidProcess, -1, "Error", null);
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// The company's content databases (document_, other_), quoted, from the directory.
        /// </summary>
        private static string[] ContentDatabases(MySqlConnection conn, string guidCompany)
        {
            using (MySqlCommand cmd = new MySqlCommand("CALL spGetDD(@guid)", conn))
            {
                cmd.Parameters.AddWithValue("@guid", guidCompany);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("La empresa " + guidCompany + " no está registrada");
                    }
                    return new[] { Quote(reader["DB_DocumentsContent"].ToString()), Quote(reader["DB_OthersContent"].ToString()) };
                }
            }
        }

        private static string Quote(string database)
        {
            return "`" + database.Replace("`", "``") + "`";
        }

        private static void Execute(MySqlConnection conn, string sql, string name, string value)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue(name, value);
                cmd.ExecuteNonQuery();
            }
        }

        private static void Progress(MySqlConnection conn, string guidProcess, int progress, string status, int? processed)
        {
            using (MySqlCommand cmd = new MySqlCommand("CALL SPUpdProgress(@process, @progress, @status, @processed)", conn))
            {
                cmd.Parameters.AddWithValue("@process", guidProcess);
                cmd.Parameters.AddWithValue("@progress", progress);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@processed", processed.HasValue ? (object)processed.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
