// Stand-in for the DigitalStorage.SQL.QM library: runs stored procedures and queries on the
// MariaDB server that stands in for SQL Server (MySqlConnector). Procedures are called by name
// ("dbo." dropped) as CALL `name`(...), each declared parameter bound by name to the caller's
// SqlParameter, NULL for one the caller did not send; OUT parameters go through session variables.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using DigitalStorage.SQL.QM.Config.DataSources;
using DSLCommon;
using MySqlConnector;

namespace DigitalStorage.SQL.QM.Execution
{
    public class SqlExecuter
    {
        public static SqlExecuter Instance { get; } = new SqlExecuter();

        // "database|procedure" -> declared parameters (name, mode IN/OUT/INOUT) in order
        private readonly ConcurrentDictionary<string, List<KeyValuePair<string, string>>> _procParams =
            new ConcurrentDictionary<string, List<KeyValuePair<string, string>>>();

        private SqlExecuter()
        {
        }

        /// <summary>
        /// Connection string for a database of the server named by appSettings DBServerName
        /// ("host,port" as SQL Server writes it); an empty name connects to no database.
        /// </summary>
        public string CreateConnectionString(string dbName)
        {
            string[] server = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]).Split(',');
            var builder = new MySqlConnectionStringBuilder
            {
                Server = server[0].Trim(),
                Port = server.Length > 1 ? uint.Parse(server[1].Trim()) : 3306,
                UserID = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]),
                Password = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]),
                Database = dbName ?? string.Empty,
                AllowUserVariables = true,
                CharacterSet = "utf8mb4"
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Runs a query on the data source that the dictionary was configured with.
        /// </summary>
        public DataTable GetDataReader(string query)
        {
            ConfigQueryDataSource dataSource = DictionaryMapContext.Instance.DataSources;
            return GetDataReader(query, dataSource == null ? null : dataSource.DbConnection);
        }

        public DataTable GetDataReader(string query, string connection)
        {
            using (var conn = new MySqlConnection(connection))
            using (var cmd = new MySqlCommand(query, conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    return ReadTable(reader);
                }
            }
        }

        public DataTable ExecuteQueryText(string query)
        {
            return GetDataReader(query);
        }

        public DataTable ExecuteStoredProcWithResults(string sp, List<IDataParameter> parameters, string connection)
        {
            var outValues = new Dictionary<string, object>();
            return ExecuteStoredProcWithResults(sp, parameters, new List<IDataParameter>(), connection, ref outValues);
        }

        public DataTable ExecuteStoredProcWithResults(string sp, List<IDataParameter> inParameters, List<IDataParameter> outParameters,
            string connection, ref Dictionary<string, object> outValues)
        {
            var all = (inParameters ?? new List<IDataParameter>()).Concat(outParameters ?? new List<IDataParameter>()).ToList();
            DataTable result = null;
            Dictionary<string, object> values = outValues ?? new Dictionary<string, object>();
            Call(sp, all, connection, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    result = ReadTable(reader);
                }
            }, values);
            outValues = values;
            return result;
        }

        /// <summary>
        /// Runs a procedure for its effect; answers the number of rows it affected.
        /// </summary>
        public string ExecuteNonQuery(string sp, List<IDataParameter> parameters, string connection)
        {
            int affected = 0;
            Call(sp, parameters ?? new List<IDataParameter>(), connection, cmd => affected = cmd.ExecuteNonQuery(), new Dictionary<string, object>());
            return affected.ToString(CultureInfo.InvariantCulture);
        }

        private void Call(string sp, List<IDataParameter> parameters, string connection, Action<MySqlCommand> run, Dictionary<string, object> outValues)
        {
            string name = sp.Trim();
            if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(4);

            using (var conn = new MySqlConnection(connection))
            {
                conn.Open();
                var args = new List<string>();
                var outs = new List<KeyValuePair<string, IDataParameter>>();
                using (var cmd = new MySqlCommand { Connection = conn })
                {
                    foreach (var declared in GetDeclaredParameters(conn, name))
                    {
                        IDataParameter given = parameters.FirstOrDefault(p => p != null &&
                            string.Equals(p.ParameterName.TrimStart('@'), declared.Key, StringComparison.OrdinalIgnoreCase));
                        object value = given == null ? DBNull.Value : ToDbValue(given.Value);
                        string arg = "@p" + args.Count;
                        if (declared.Value == "IN")
                        {
                            cmd.Parameters.AddWithValue(arg, value);
                        }
                        else
                        {
                            // OUT / INOUT need a variable: a session variable, read back after the call
                            string variable = "@out_" + args.Count;
                            using (var set = new MySqlCommand("SET " + variable + " = " + arg, conn))
                            {
                                set.Parameters.AddWithValue(arg, declared.Value == "INOUT" ? value : DBNull.Value);
                                set.ExecuteNonQuery();
                            }
                            if (given != null && given.Direction != ParameterDirection.Input)
                                outs.Add(new KeyValuePair<string, IDataParameter>(variable, given));
                            arg = variable;
                        }
                        args.Add(arg);
                    }
                    cmd.CommandText = "CALL `" + name.Replace("`", "``") + "`(" + string.Join(", ", args) + ")";
                    run(cmd);
                }

                if (outs.Count > 0)
                {
                    using (var select = new MySqlCommand("SELECT " + string.Join(", ", outs.Select(o => o.Key)), conn))
                    using (var reader = select.ExecuteReader())
                    {
                        reader.Read();
                        for (int i = 0; i < outs.Count; i++)
                        {
                            IDataParameter parameter = outs[i].Value;
                            object value = FromDbValue(reader.GetValue(i), parameter.DbType);
                            parameter.Value = value;
                            string key = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                            outValues[key] = value;
                        }
                    }
                }
            }
        }

        private List<KeyValuePair<string, string>> GetDeclaredParameters(MySqlConnection conn, string name)
        {
            string key = conn.Database.ToLowerInvariant() + "|" + name.ToLowerInvariant();
            List<KeyValuePair<string, string>> declared;
            if (_procParams.TryGetValue(key, out declared))
                return declared;

            declared = new List<KeyValuePair<string, string>>();
            using (var cmd = new MySqlCommand(
                "SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS " +
                "WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' " +
                "ORDER BY ORDINAL_POSITION", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        declared.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1).ToUpperInvariant()));
                }
            }
            // A procedure without parameters (or not yet created) is looked up again next time.
            if (declared.Count > 0)
                _procParams[key] = declared;
            return declared;
        }

        private static object ToDbValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is Guid)
                return value.ToString();
            return value;
        }

        private static object FromDbValue(object value, DbType type)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            switch (type)
            {
                case DbType.Int16: return Convert.ToInt16(value, CultureInfo.InvariantCulture);
                case DbType.Int32: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case DbType.Int64: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case DbType.Byte: return Convert.ToByte(value, CultureInfo.InvariantCulture);
                case DbType.Boolean: return Convert.ToBoolean(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case DbType.Decimal: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case DbType.Double: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DbType.DateTime: return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                case DbType.Guid: return new Guid(value.ToString());
                case DbType.String:
                case DbType.AnsiString: return Convert.ToString(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        /// <summary>
        /// The first result set that has columns, as a DataTable.
        /// </summary>
        private static DataTable ReadTable(MySqlDataReader reader)
        {
            var table = new DataTable();
            while (reader.FieldCount == 0 && reader.NextResult())
            {
            }
            if (reader.FieldCount == 0)
                return table;

            for (int i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                if (column.Length == 0 || table.Columns.Contains(column))
                    column = column + "Column" + (i + 1);
                table.Columns.Add(column, reader.GetFieldType(i));
            }
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
