/*
 * Builds SQL from a JSON query description, or runs named stored procedures, against the databases
 * registered for the company set in GuidEmpresa. Each JSON query method first resolves the
 * company's two metadata connection strings through QueryOnDatabases and configures the shared
 * DictionaryMapContext singleton. It then turns the JSON into SQL text with SqlConstructor and
 * hands that text to the shared SqlExecuter instance. The paged overloads strip the ORDER BY, add
 * a ROW_NUMBER column, and pass the rewritten SQL to stored procedures named in app settings,
 * which return one page plus a total count. GuidEmpresa must be set before any company-scoped
 * call, because every connection lookup reads it.
 */
using DigitalStorage.SQL.QM;
using DigitalStorage.SQL.QM.SqlParamConfig;
using DSLCommon;
using DSLCommon.ErrorHandling;
using DSLCommon.SQLStorage;
using DSLCommon.SQLStorage.Entities;
using AllaZa.CommonDC.ErrorHandling;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AllaZa.SQLQM
{
    /// <summary>
    /// Instances hold per-call state in _databases and _dataSource, and they reconfigure the
    /// process-wide DictionaryMapContext, so a call on one instance changes what later calls on any
    /// instance see.
    /// </summary>
    public class DataContext
    {
        /// <summary>
        /// Several methods overwrite DbConnection and then push this object into
        /// DictionaryMapContext.ConfigDictionary, so this object carries the connection that
        /// SqlExecuter calls without an explicit database will use.
        /// </summary>
        private DigitalStorage.SQL.QM.Config.DataSources.ConfigQueryDataSource _dataSource;
        private SqlConstructor _sqlConstructor;
        /// <summary>
        /// Obtained from the static Instance, so every DataContext shares the same executer.
        /// </summary>
        private DigitalStorage.SQL.QM.Execution.SqlExecuter _sqlExecuter;
        /// <summary>
        /// Replaced at the start of each GetDataQuery overload; SetDataSource reads its first
        /// entry.
        /// </summary>
        List<string> _databases;

        public DataContext()
        {
            _databases = new List<string>();
            _dataSource = new DigitalStorage.SQL.QM.Config.DataSources.ConfigQueryDataSource();
            _sqlExecuter = DigitalStorage.SQL.QM.Execution.SqlExecuter.Instance;
            // Credentials are read once here, so a later change to app settings is not seen by an
            // existing instance.
            ConfigConnectionString();
            
        }

        #region Propiedades

        /// <summary>
        /// Filled only by ConfigConnectionString, with values from app settings after
        /// Util.DecodeValue.
        /// </summary>
        private string _dbServerName, _dbServerUSR, _dbServerPWD;

        private string _guidEmpresa;

        public string GuidEmpresa
        {
            get { return _guidEmpresa; }
            set { _guidEmpresa = value; }
        }

        #endregion

        #region Configuración de conexion
        
        /// <summary>
        /// Each of the three app settings goes through Util.DecodeValue before it is stored.
        /// </summary>
        private void ConfigConnectionString()
        {
            _dbServerName = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            _dbServerUSR = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            _dbServerPWD = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);
        }

        /// <summary>
        /// Must run after _databases is assigned: the first entry, which is the document metadata
        /// connection when QueryOnDatabases succeeded, becomes the join connection; an empty list
        /// gives string.Empty.
        /// </summary>
        private void SetDataSource()
        {
            DictionaryMapContext.Instance.TableJoinConnectionString = _databases.Count > 0 ? _databases.FirstOrDefault() : string.Empty;
            DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
        }

        #endregion

        #region Querys

        /// <summary>
        /// Obtiene la información de una query de la DB sin paginar
        /// </summary>
        /// <param name="jsonConfig">Json de la Query</param>
        /// <param name="dbConnection">Nombre de la cadena de conexión a usar (opcional)</param>
        /// <returns>
        ///     < DataTable > DataTable con el resultado del Query
        /// </returns>
        public DataTable GetDataQuery(string jsonConfig, string dbConnection = "")
        {
            // Re-read on each call, so a GuidEmpresa changed between calls takes effect.
            _databases = QueryOnDatabases();
            SetDataSource();
            // Picks the first company connection string that contains "metadata"; FirstOrDefault
            // yields null when none does, and that null is what reaches CreateConnectionString.
            _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(_databases.Where(d => d.Contains("metadata")).FirstOrDefault());
            DictionaryMapContext.Instance.ConfigDictionary(_dataSource);
            // The JSON goes through a round trip: it is deserialized to the string-array parameter
            // shape, adapted by SqlQueryParameterAdapter, and serialized again as the command text
            // that ConfigQuery expects.
            string commandText = JsonConvert.SerializeObject(SqlQueryParameterAdapter.ConvertParameter(JsonConvert.DeserializeObject<SqlQueryStringArrayParameter>(jsonConfig)));
            _sqlConstructor = SqlConstructor.Create();
            // Build returns a sequence of statements; only the first one is executed below.
            var query = _sqlConstructor.ConfigDataSource(DictionaryMapContext.Instance.DataSources).ConfigQuery(commandText).Build();
            DataTable result = new DataTable();

            try
            {
                // With no named connection, each company database is tried in order and the loop
                // stops at the first one that returns rows. For example, if the document database
                // returns 0 rows and the other returns 5, those 5 are returned; if both are empty,
                // the last empty table stays.
                if (string.IsNullOrEmpty (dbConnection)) 
                {
                    foreach (var db in _databases)
                    {
                        result = _sqlExecuter.GetDataReader(query.FirstOrDefault(), db);
                        if (result.Rows.Count > 0)
                            break;
                    }
                }              
                else
                {
                    // ConfigurationManager.ConnectionStrings returns null for an unknown name, so
                    // ToString then throws; the catch below logs it and the empty table is
                    // returned.
                    _dataSource.DbConnection = ConfigurationManager.ConnectionStrings[dbConnection].ToString();
                    DictionaryMapContext.Instance.ConfigDictionary(_dataSource);                   
                    // No database is passed here, so execution relies on the connection just
                    // pushed into DictionaryMapContext.
                    result = _sqlExecuter.GetDataReader(query.FirstOrDefault());
                }

            }
            catch (Exception exc)
            {
                // Errors are logged, not rethrown; callers receive whatever result held at that
                // point, usually an empty table.
                LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                    exc.Message,
                    this);
            }

            return result;
        }

        /// <summary>
        /// Obtiene la información de una query de la DB y lo pagina
        /// </summary>
        /// <param name="jsonConfig">Json de la Query</param>
        /// <param name="type">Tipo de base de datos(DOCUMENT, OTHER)</param>
        /// <param name="pag">Pagina a recuperar</param>
        /// <param name="rpp">Registros por pagina</param>
        /// <param name="totalReg">Out: Total de registros</param>
        /// <returns>
        ///     < DataTable > DataTable con el resultado del Query paginao
        /// </returns>
        public DataTable GetDataQuery(
            string jsonConfig, 
            DatabaseType type,
            int pag, 
            int rpp, 
            out Int32 totalReg)
        {
            _databases = QueryOnDatabases();
            SetDataSource();

            // Empty when the company lookup fails; the stored procedure call below then receives
            // that empty value.
            string db = getDatabaseByType(type);
            var queryParam = JsonConvert.DeserializeObject<SqlQueryStringArrayParameter>(jsonConfig);
            string commandText = JsonConvert.SerializeObject(SqlQueryParameterAdapter.ConvertParameter(queryParam));
            _sqlConstructor = SqlConstructor.Create();
            var query = _sqlConstructor.ConfigDataSource(DictionaryMapContext.Instance.DataSources).ConfigQuery(commandText).Build();
            DataTable result = new DataTable();
            totalReg = 0;

            string queryMain = query.FirstOrDefault();
            string orderBy = string.Empty;
            string orderByAlias;
            // orderBy receives the raw text after ORDER BY; the returned SQL ends just before
            // ORDER BY.
            string queryMainWithoutOrder = getQueryWithoutOrder(queryMain, out orderBy, out orderByAlias);
            // Takes the text between the first SELECT and the next FROM: "SELECT T.a, U.b FROM T
            // ..." gives " T.a, U.b ".
            string queryMainSelect = getSubStrings(queryMainWithoutOrder, "SELECT", "FROM").FirstOrDefault();

            // Without a select list there is nowhere to add the row number, so the method reports
            // an invalid parameter and returns an empty table with totalReg 0.
            if (queryMainSelect == null || queryMainSelect.Equals(string.Empty) || queryMainSelect.Equals(" "))
            {
                LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name, "Las etiquetas son invalidas", this);
                ErrorHandlerService<DataContext>.invalidParameter(MethodInfo.GetCurrentMethod().Name, this, true);
                return result;
            }

            var dictionaryList = DictionaryMapContext.Instance.Dictionay;
            List<string> certificateElements = dictionaryList.Where(d => d.Documento == "CERTIFICADO").Select(j => j.Etiqueta).ToList();
            // If any requested attribute is a certificate label, the final sort key is
            // GuidCertificate; otherwise it is GuidDocument. This key is always appended last to
            // the ROW_NUMBER order.
            string lastColumn = queryParam.Atributos.Where(x => certificateElements.Contains(x)).ToList().Count > 0 ? "GuidCertificate" : "GuidDocument";
            var dictionaryElement = DictionaryMapContext.Instance.GetDictionaryElement(lastColumn);
            // With orderBy "T.Fecha DESC", TablaADD "Doc" and CampoADD "Guid", this gives
            // "ROW_NUMBER() OVER (ORDER BY T.Fecha DESC,Doc.Guid) AS rownumber".
            string rowNumber = orderBy.Equals("") ? string.Format("ROW_NUMBER() OVER (ORDER BY {0}.{1}) AS rownumber",
                dictionaryElement.TablaADD, dictionaryElement.CampoADD) :
                string.Format("ROW_NUMBER() OVER (ORDER BY {0},{1}.{2}) AS rownumber",
                orderBy, dictionaryElement.TablaADD, dictionaryElement.CampoADD);

            string fieldsWithRowNumber = string.Format(" {0}, {1} ", queryMainSelect, rowNumber);

            // Replace changes every occurrence of the select text. The DATEFORMAT statement is
            // removed because the query is wrapped in a CTE below, and a SET statement cannot
            // appear inside its parentheses.
            string queryMainWithoutOrderWithRowNumber =
                queryMainWithoutOrder.Replace(queryMainSelect, fieldsWithRowNumber).Replace("SET DATEFORMAT dmy; ", "");

            // Pages are 1-based and BETWEEN is inclusive: pag 3 with rpp 20 gives rows 41 to 60,
            // and pag 1 gives 1 to rpp.
            int rowStart = (pag - 1) * rpp + 1;
            int rowEnd = pag * rpp;

            string queryMainPag = string.Format(";WITH x AS ({0}) SELECT * FROM x WHERE rownumber BETWEEN {1} AND {2}",
                queryMainWithoutOrderWithRowNumber, rowStart, rowEnd);

            // The select list is swapped for an assignment of COUNT to @rowCount, so the same FROM
            // and WHERE produce the total row count instead of rows.
            string queryCount = string.Format(" @rowCount = COUNT({0}.{1}) ", 
                dictionaryElement.TablaADD, dictionaryElement.CampoADD);

            string queryMainFinalCount = queryMainWithoutOrder.Replace(queryMainSelect, queryCount).Replace("SET DATEFORMAT dmy; ", "");

            try
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                List<IDataParameter> parametersOutPut =new List<IDataParameter>(); ;

                SqlParameter outPutParam = new SqlParameter("@totalReg", SqlDbType.Int);
                outPutParam.Direction = ParameterDirection.Output;

                // The procedure name comes from the spGetDatas app setting; the procedure receives
                // both finished queries and reports the count through @totalReg.
                string sp = ConfigurationManager.AppSettings["spGetDatas"];

                parameters.Add(new SqlParameter("@queryPag", queryMainPag));
                parameters.Add(new SqlParameter("@queryCount", queryMainFinalCount));
                parametersOutPut.Add(outPutParam);


                Dictionary<string, object> outParameters = new Dictionary<string, object>();

                // outParameters is filled by the executer through ref with output values keyed by
                // parameter name.
                result = _sqlExecuter.ExecuteStoredProcWithResults(sp, parameters, parametersOutPut, db, ref outParameters);

                // The total is read from the "@totalReg" entry; if that entry is missing, totalReg
                // stays 0.
                object totalRegOut = outParameters.Count > 0 ? outParameters.Where(x => x.Key.Equals("@totalReg")).Select(j => j.Value).FirstOrDefault() : null;
                totalReg = totalRegOut != null ? (int)totalRegOut : 0;
            }
            catch (Exception exc)
            {
                LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                    exc.Message,
                    this);
            }

            return result;
            
        }

        public DataTable GetDataQuery(string jsonConfig, DatabaseType type, string guidAssociated, int pag, int rpp, out Int32 totalReg)
        {
            DataTable result = new DataTable();
            totalReg = 0;
            _databases = QueryOnDatabases();
            SetDataSource();

            // Empty when the company lookup fails, as in the other paged overload.
            string dbMetadata = getDatabaseByType(type);
            var queryParam = JsonConvert.DeserializeObject<SqlQueryStringArrayParameter>(jsonConfig);
            // These raw attribute names become the outer column list, separate from the select
            // list that SqlConstructor built.
            List<string> fieldsQueries = queryParam.Atributos;
            string commandText = JsonConvert.SerializeObject(SqlQueryParameterAdapter.ConvertParameter(queryParam));
            _sqlConstructor = SqlConstructor.Create();
            var query = _sqlConstructor.ConfigDataSource(DictionaryMapContext.Instance.DataSources).ConfigQuery(commandText).Build();
 
            string queryMain = query.FirstOrDefault();
            string orderBy = string.Empty;
            string orderByAlias;
            string queryMainWithoutOrder = getQueryWithoutOrder(queryMain, out orderBy, out orderByAlias);
            string queryMainSelect = getSubStrings( queryMainWithoutOrder, "SELECT", "FROM").FirstOrDefault();

            // Same invalid-label check as the other paged overload: an empty or single-space
            // select list returns an empty table.
            if (queryMainSelect.Equals(string.Empty) || queryMainSelect.Equals(" "))
            {
                LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name, "Las etiquetas son invalidas", this);
                ErrorHandlerService<DataContext>.invalidParameter(MethodInfo.GetCurrentMethod().Name, this, true);
                return result;
            }

            var dictionaryList = DictionaryMapContext.Instance.Dictionay;
            List<string> certificateElements = dictionaryList.Where( d => d.Documento == "CERTIFICADO").Select(j => j.Etiqueta).ToList();
            string lastColumn = queryParam.Atributos.Where(x => certificateElements.Contains(x)).ToList().Count > 0 ? "GuidCertificate" : "GuidDocument";
            var dictionaryElement = DictionaryMapContext.Instance.GetDictionaryElement(lastColumn);
            // Every letters-then-dot prefix becomes "A.", so "T.Fecha DESC, U.Nombre" turns into
            // "A.Fecha DESC, A.Nombre"; the sort then refers to a source named A.
            string orderByReplace = Regex.Replace(orderByAlias, @"[a-zA-Z]+\.", "A.");
            // Without an alias order, the row number sorts only by A plus the GuidDocument or
            // GuidCertificate field chosen above.
            string rowNumber = orderByAlias.Equals("") ? string.Format("ROW_NUMBER() OVER (ORDER BY A.{0}) AS rownumber",
                dictionaryElement.CampoADD) :
                string.Format("ROW_NUMBER() OVER (ORDER BY {0},A.{1}) AS rownumber",
                orderByReplace, dictionaryElement.CampoADD);

            // Each attribute is trimmed and bracket-quoted under A: "Nombre" gives "A.[Nombre]".
            string columns = string.Join(", ", fieldsQueries.Select(x => "A." + quoteIdentifier(x.Trim())));

            // A query without WHERE gives the text after FROM.
            string fromSegment = getSubStrings(queryMainWithoutOrder + " WHERE", "FROM", "WHERE").FirstOrDefault();

            // Regex.Split on the literal, case-sensitive "LEFT JOIN": " T1 LEFT JOIN T2 ON ..."
            // gives " T1 " and " T2 ON ...".
            string[] join = splitWords(fromSegment, "LEFT JOIN");

            // Each piece is trimmed, given the fixed database prefix at its start, and rejoined,
            // giving prefix+"T1 LEFT JOIN "+prefix+"T2 ON ...". Only the start of each piece is
            // prefixed, so table names inside ON conditions are left as they are.
            string joinDBString = joinWords(join, "[HHHH].dbo.", " LEFT JOIN ");

            // The original FROM segment is replaced by the prefixed version, and the DATEFORMAT
            // statement is dropped as in the other paged overload.
            string queryMainFrom = queryMainWithoutOrder.Replace(fromSegment, " "+joinDBString+" ").Replace("SET DATEFORMAT dmy; ", "");

            int rowStart = (pag - 1) * rpp + 1;
            int rowEnd = pag * rpp;

            try
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                List<IDataParameter> parametersOutPut =new List<IDataParameter>(); ;
                Dictionary<string, object> outParameters = new Dictionary<string, object>();

                SqlParameter outPutParam = new SqlParameter("@totalReg", SqlDbType.Int);
                outPutParam.Direction = ParameterDirection.Output;

                // This procedure, named by the GetDatasAssociated app setting, receives the query
                // pieces, the row range and the sort clause separately and assembles the page
                // itself.
                string sp = ConfigurationManager.AppSettings["GetDatasAssociated"];

                parameters.Add(new SqlParameter("@guidCompany", _guidEmpresa));
                parameters.Add(new SqlParameter("@guidAssociated", guidAssociated));
                parameters.Add(new SqlParameter("@queryMain", queryMainFrom));
                parameters.Add(new SqlParameter("@fieldsQuery", columns));
                parameters.Add(new SqlParameter("@rowStart", rowStart));
                parameters.Add(new SqlParameter("@rowEnd", rowEnd));
                parameters.Add(new SqlParameter("@sortQuery", rowNumber));
                parametersOutPut.Add(outPutParam);

                result = _sqlExecuter.ExecuteStoredProcWithResults(sp, parameters, parametersOutPut, dbMetadata, ref outParameters);

                object totalRegOut = outParameters.Count > 0 ? outParameters.Where(x => x.Key.Equals("@totalReg")).Select(j => j.Value).FirstOrDefault() : null;
                totalReg = totalRegOut != null ? (int)totalRegOut : 0;
            }
            catch (Exception exc)
            {
                LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                    exc.Message,
                    this);
            }

            return result;
        }

        /// <summary>
        /// When the company lookup succeeds, the list has exactly two entries, document metadata
        /// first and other metadata second, and either may be empty. When it fails, the failure is
        /// logged and an empty list is returned.
        /// </summary>
        private List<string> QueryOnDatabases()
        {
            List<string> dbList = new List<string>();
            DbConnectionString dbconnection = ProviderConnectionString.getConnectionStringCompany(_guidEmpresa);
            if (dbconnection == null)
            {
                LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name, "Error al recuperar las conexiones a la base de datos de la empresa " + _guidEmpresa, this);
                return dbList;
            }
            dbList.Add(dbconnection.documentMetadata);
            dbList.Add(dbconnection.otherMetadata);
            return dbList;            
        }

        #endregion

        #region Acces to store procedures

        /// <summary>
        /// Permite ejecutar un SP
        /// </summary>
        /// <param name="storedProcName">El nombre del SP a ejecutar</param>
        /// <param name="parameters">Los parámetros del SP</param>
        /// <returns>El mensaje de respuesta del SP en forma de string</returns>
        public string ExecuteStoredProc(string storedProcName, List<IDataParameter> parameters, string dbConnection = "")
        {
            string res = string.Empty;
            if (!string.IsNullOrEmpty (dbConnection)) 
            {
                // A named connection is looked up by its lower-cased key; an empty result is
                // logged and an empty string is returned without running anything.
                string db = ProviderConnectionString.getConnectionStringSpecial(dbConnection.ToLower());
                if (db.Equals(string.Empty))
                {
                    LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name, "No se encontro la cadena de conexion para " + dbConnection, this);
                    return res;
                }

                res = _sqlExecuter.ExecuteNonQuery(storedProcName, parameters, db);
            }
            else 
            {               
                // Without a key, the procedure runs in each company database in turn, and res
                // keeps the message from the last one.
                foreach (var bd in QueryOnDatabases())
                {
                    try
                    {
                        res = _sqlExecuter.ExecuteNonQuery(storedProcName, parameters, bd);
                    }
                    catch (Exception exc)
                    {
                        LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                            exc.Message,
                            this);
                        // The rethrow stops the loop, so databases after the failing one are not
                        // run, and the caller sees the original exception.
                        throw;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Unlike the overload above, exceptions here are logged and swallowed, and an empty string
        /// is returned.
        /// </summary>
        public string ExecuteStoredProc(string storedProcName, List<IDataParameter> parameters, DatabaseType dbType)
        {
            string res = string.Empty;
            string db = getDatabaseByType(dbType);
            try
            {
                if (db.Equals(string.Empty))
                {
                    LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name,
                        string.Format("La cadena de conexión para el tipo {0} se genero vacia", dbType.ToString()),
                        this);
                    return res;
                }

                res = _sqlExecuter.ExecuteNonQuery(storedProcName, parameters, db);
            }
            catch (Exception exc)
            {
                LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                    exc.Message,
                    this);
            }
            return res;
        }

        /// <summary>
        /// Any value other than DOCUMENT or OTHER falls back to the other-metadata connection; a
        /// failed company lookup gives string.Empty.
        /// </summary>
        private string getDatabaseByType(DatabaseType dbType)
        {
            var dbconnection = ProviderConnectionString.getConnectionStringCompany(_guidEmpresa);
            if (dbconnection == null)
                return string.Empty;
            switch (dbType)
            {
                case DatabaseType.DOCUMENT:
                    return dbconnection.documentMetadata;
                case DatabaseType.OTHER:
                    return dbconnection.otherMetadata;
                default:
                    return dbconnection.otherMetadata;
            }
        }

        /// <summary>
        /// The lazy match with Singleline lets a match span newlines and stop at the nearest end
        /// marker; markers are case-sensitive. "SELECT a FROM t SELECT b FROM u" yields " a " and "
        /// b ". The result is evaluated lazily, when enumerated.
        /// </summary>
        private IEnumerable<string> getSubStrings(string text, string start, string end)
        {
            string pattern = string.Format(@"{0}(.*?){1}", Regex.Escape(start), Regex.Escape(end));
            return from object match in Regex.Matches(text, pattern, RegexOptions.Singleline)
                   select ((Match)match).Groups[1].Value;
        }

        /// <summary>
        /// Permite ejecutar un SP y obtener una respuesta en DataTable
        /// </summary>
        /// <param name="storedProcName">El nombre del SP a ejecutar</param>
        /// <param name="parameters">Los parámetros del SP</param>
        /// <returns>El mensaje de respuesta del SP en forma de DataTable</returns>
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters, DatabaseType dbType)
        {
            string db = getDatabaseByType(dbType);

            return _sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters, db);
        }

        /// <summary>
        /// Permite ejecutar un SP y obtener una respuesta en DataTable
        /// </summary>
        /// <param name="storedProcName">El nombre del SP a ejecutar</param>
        /// <param name="parameters">Los parámetros del SP</param>
        /// <returns>El mensaje de respuesta del SP en forma de DataTable</returns>
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters, string dbKey)
        {
            // Unlike ExecuteStoredProc and ExecuteQueryText, the key is passed as given, not
            // lower-cased.
            string db = ProviderConnectionString.getConnectionStringSpecial(dbKey);
            return _sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters, db);
        }

        public DataTable ExecuteStoredProcWithResultsDB(string storedProcName, List<IDataParameter> parameters, string dbName)
        {
            // dbName is a database name, not a key; the executer builds the connection string from
            // it.
            string db = _sqlExecuter.CreateConnectionString(dbName);
            return _sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters, db);
        }

        /// <summary>
        /// Runs the procedure in each company database and skips empty connection strings. The
        /// first result that has rows becomes res and later results are merged in, so an empty
        /// first result is simply replaced. Errors are logged and rethrown.
        /// </summary>
        public DataTable ExecuteStoredProcWithResults(string storedProcName, List<IDataParameter> parameters)
        {
            DataTable res = new DataTable();
            foreach (var bd in QueryOnDatabases())
            {
                try
                {
                    if (!bd.Equals(string.Empty))
                    {
                        if (res.Rows.Count == 0)
                            res = _sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters, bd);
                        else
                            res.Merge(_sqlExecuter.ExecuteStoredProcWithResults(storedProcName, parameters, bd));
                    }
                }
                catch (Exception exc)
                {
                    LoggerMessage<DataContext>.loggerCritical(MethodInfo.GetCurrentMethod().Name,
                        exc.Message,
                        this);
                    throw;
                }
            }

            return res;
        }

        public DataTable ExecuteQueryText(string QueryText, string dbName = "")
        {
            DataTable res = new DataTable();
            // The default empty dbName is still looked up, and an empty connection string is
            // logged and gives an empty table.
            string db = ProviderConnectionString.getConnectionStringSpecial(dbName.ToLower());

            if (db.Equals(string.Empty))
            {
                LoggerMessage<DataContext>.loggerError(MethodInfo.GetCurrentMethod().Name, "No se genero la conexion para la base de datos" + dbName, this);
                return res;
            }

            res = _sqlExecuter.GetDataReader(QueryText, db);

            return res;
        }

        /// <summary>
        /// This changes shared state: later calls that run without an explicit connection also use
        /// this database until something reconfigures DictionaryMapContext.
        /// </summary>
        public DataTable ExecQueryText(string QueryText, string database)
        {
            _dataSource.DbConnection = _sqlExecuter.CreateConnectionString(database);
            DictionaryMapContext.Instance.ConfigDictionary(_dataSource);

            return _sqlExecuter.ExecuteQueryText(QueryText);
        }

        #endregion

        /// <summary>
        /// Función para validar si existe una base de datos para la empresa
        /// </summary>
        /// <returns>true o false</returns>
        public bool existsCompany()
        {
            // Runs the ValidateDatabases procedure against the DB_Directory key; any returned row
            // means the company exists.
            List<IDataParameter> Parameters = new List<IDataParameter>();
            Parameters.Add(new SqlParameter("@GuidCompany", _guidEmpresa));

            string spValidExisteCompany = ConfigurationManager.AppSettings["ValidateDatabases"];
            if (ExecuteStoredProcWithResults(spValidExisteCompany, Parameters, "DB_Directory").Rows.Count > 0)
            {
                return true;
            }
            else
            { return false; }

        }

        public bool isStorageSQL()
        {
            List<IDataParameter> Parameters = new List<IDataParameter>();
            Parameters.Add(new SqlParameter("@GuidCompany", _guidEmpresa));

            string spGetCurrentStorage = ConfigurationManager.AppSettings["spGetCurrentStorage"];
            DataTable currentStorage = ExecuteStoredProcWithResults(spGetCurrentStorage, Parameters, "DB_Directory");
            // True only when the first row's Result column reads exactly "1"; no rows gives false.
            if (currentStorage.Rows.Count > 0 && currentStorage.Rows[0]["Result"].ToString() == "1")
            {
                return true;
            }
            else
            { return false; }

        }

        /// <summary>
        /// Retorna la query obtenida y la que se ejecutará al obtener los datos con Rownumber
        /// </summary>
        /// <param name="query">Parametros de la query</param>
        /// <param name="orderBy">orderBy</param>
        /// <param name="orderByAlias">orderByAlias</param>
        /// <returns></returns>
        private string getQueryWithoutOrder(string query, out string orderBy, out string orderByAlias)
        {
            bool isDesc = false;
            string newQuery = string.Empty;
            orderBy = string.Empty;
            string pattern = @"ORDER BY (.+)";

            // IgnoreCase applies, and without Singleline the greedy group stops at the end of the
            // line.
            var match = Regex.Match(query, pattern, RegexOptions.IgnoreCase);
            string rawOrderBy = orderByAlias = match.Success ?
                match.Groups[1].Value : string.Empty;

            orderBy = rawOrderBy;

            if (rawOrderBy.Equals(string.Empty))
            {
                // With no ORDER BY, the query comes back unchanged and both out values are empty.
                return query;
            }

            // This lookup is case-sensitive, so only an uppercase "ORDER BY ... DESC" can set
            // isDesc.
            string customOrderBy = getSubStrings(query, "ORDER BY", "DESC").FirstOrDefault();

            // Only a DESC that ends the order and follows all its columns is taken for the whole
            // order; otherwise each column keeps its own DESC.
            if (customOrderBy != null && !customOrderBy.Equals(string.Empty) && rawOrderBy.Trim().Equals(customOrderBy.Trim() + " DESC"))
            {
                rawOrderBy = customOrderBy.Trim();
                isDesc = true;
            }

            // The case-insensitive IndexOf cuts at the first "order by" in any case, in line with
            // the IgnoreCase match above.
            newQuery = query.Substring(0, query.IndexOf("order by", StringComparison.CurrentCultureIgnoreCase));

            foreach (var item in rawOrderBy.Split(','))
            {
                // For "T.Fecha DESC", the trailing DESC is dropped to give "T.Fecha", and the
                // qualifier is then removed to give "Fecha".
                var field = Regex.Replace(item, @"\s+DESC\s*$", string.Empty);
                var orderByItem = Regex.Replace(field, @"\w+\.", string.Empty);
                // Looks anywhere in the query for the column followed by a word, so a select item
                // "T.Fecha FechaDoc" captures the alias "FechaDoc".
                var aliasMatch = Regex.Match(query, String.Format(@"{0}\s+({1})", orderByItem, @"\w+"));

                if (aliasMatch.Success)
                {
                    // The qualified column is swapped for its alias, keeping any DESC: "T.Fecha
                    // DESC" becomes "FechaDoc DESC".
                    rawOrderBy = rawOrderBy.Replace(field, aliasMatch.Groups[1].Value);
                }
            }

            string finalOrderBy = rawOrderBy.Replace("ORDER BY", "").Replace("order by", "");
            // The single DESC removed for a whole-order descending sort is added back at the end.
            orderByAlias = isDesc ? string.Format("{0} DESC", finalOrderBy) : finalOrderBy;


            return newQuery;
        }

        private string[] splitWords(string source, string pattern)
        {
            // The pattern is a regular expression, and the split is case-sensitive.
            return Regex.Split(source, pattern);
        }

        /// <summary>
        /// Every item is trimmed and prefixed before joining.
        /// </summary>
        private string joinWords(string[] items, string prefix, string separator)
        {
            return string.Join(separator, items.Select(x => prefix + x.Trim()));
        }

        /// <summary>
        /// Closing brackets are doubled, so "a]b" becomes "[a]]b]" and the name cannot end the
        /// quoted identifier early.
        /// </summary>
        private string quoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

    }
}
