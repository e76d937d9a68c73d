// Stand-in for the Migrador library: installs the common databases (master, DB_Directory) on the
// MariaDB server that stands in for SQL Server, from Database/CommonDB.sql.
using System;
using System.Configuration;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon;
using MySqlConnector;

namespace Migrador
{
    public partial class Migrador
    {
        /// <summary>
        /// Creates master and DB_Directory when missing and applies CommonDB.sql; running it again
        /// succeeds too. False when the server refuses.
        /// </summary>
        public bool installCommonDB()
        {
            try
            {
                using (var conn = new MySqlConnection(SqlExecuter.Instance.CreateConnectionString(string.Empty)))
                using (var cmd = new MySqlCommand("CREATE DATABASE IF NOT EXISTS master; CREATE DATABASE IF NOT EXISTS DB_Directory;", conn))
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                var scriptApplier = new ScriptApplier.ScriptApplier(
                    Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]),
                    Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]),
                    Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]),
                    "DB_Directory");
                scriptApplier.ApplySqlScript("CommonDB", "DB_Directory");
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("installCommonDB: " + ex.Message);
                return false;
            }
        }
    }
}
