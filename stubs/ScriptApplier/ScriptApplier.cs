// Stand-in for the ScriptApplier library: runs the SQL scripts of src/Database/ (copied to the
// Database folder beside the program) batch by batch, batches split at lines holding only GO, on
// the MariaDB server that stands in for SQL Server. The scripts are idempotent, so applying a
// template again brings an existing database to the template's current version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MySqlConnector;

namespace ScriptApplier
{
    public class ScriptApplier
    {
        private readonly string _server;
        private readonly string _user;
        private readonly string _password;

        /// <param name="server">"host,port" as SQL Server writes it</param>
        /// <param name="database">unused: each call names its database, and versions always go to DB_Directory</param>
        public ScriptApplier(string server, string user, string password, string database)
        {
            _server = server;
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Runs Database/{template}.sql on the database (on the server alone when it is empty) and,
        /// for a company template, records the template's current version for that database.
        /// </summary>
        public void ApplySqlScript(string template, string database)
        {
            using (var conn = new MySqlConnection(ConnectionString(database)))
            {
                conn.Open();
                foreach (string batch in ReadBatches(template))
                {
                    using (var cmd = new MySqlCommand(batch, conn))
                    {
                        cmd.CommandTimeout = 0;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            if (!string.IsNullOrEmpty(database))
                RecordVersion(template, database);
        }

        /// <summary>
        /// Applies the template again to an existing database and records its version.
        /// Answers 1 on success, 0 on failure.
        /// </summary>
        public int ApplyFixForCompany(string template, string database)
        {
            try
            {
                ApplySqlScript(template, database);
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ScriptApplier: {0} on {1}: {2}", template, database, ex.Message);
                return 0;
            }
        }

        private void RecordVersion(string template, string database)
        {
            using (var conn = new MySqlConnection(ConnectionString("DB_Directory")))
            using (var cmd = new MySqlCommand("CALL spSetDataBaseVersion(@database, @template)", conn))
            {
                cmd.Parameters.AddWithValue("@database", database);
                cmd.Parameters.AddWithValue("@template", template);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private string ConnectionString(string database)
        {
            string[] server = _server.Split(',');
            return new MySqlConnectionStringBuilder
            {
                Server = server[0].Trim(),
                Port = server.Length > 1 ? uint.Parse(server[1].Trim()) : 3306,
                UserID = _user,
                Password = _password,
                Database = database ?? string.Empty,
                AllowUserVariables = true,
                CharacterSet = "utf8mb4"
            }.ConnectionString;
        }

        private static IEnumerable<string> ReadBatches(string template)
        {
            string file = Path.Combine("Database", template + ".sql");
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), file);
            if (!File.Exists(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

            var batch = new StringBuilder();
            foreach (string line in File.ReadAllLines(path).Concat(new[] { "GO" }))
            {
                if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    batch.AppendLine(line);
                    continue;
                }
                // A batch of nothing but comments and blank lines is no statement.
                string text = batch.ToString();
                if (text.Split('\n').Any(l => l.Trim().Length > 0 && !l.Trim().StartsWith("--")))
                    yield return text;
                batch.Clear();
            }
        }
    }
}
