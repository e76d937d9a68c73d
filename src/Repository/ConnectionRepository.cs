using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;


using System.Reflection;

using DSLCommon.ErrorHandling;
using DSLCommon.SQLStorage;
using DSLCommon.SQLStorage.Entities;

using DigitalStorage.SQL.QM.Execution;

namespace AllaZa.Repository
{
    public class ConnectionRepository : RepositoryBase
    {
        private SqlExecuter _sqlExecuter;
        private string _guidEmpresa;
        public ConnectionRepository()
            : base("")
        {
            _sqlExecuter = SqlExecuter.Instance;
        }

        /// <summary>
        /// Obtiene las conexiones a la tabla de contenido
        /// </summary>
        public void initConnStrSpecial()
        {
            // Both keys are attempted on every call, so a failure on DB_Directory does not stop
            // the Master lookup.
            if (!this.getConnStrSpecial("DB_Directory"))
                LoggerMessage<ConnectionRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Error al genera la cadena de conexión para DB_Directory", this);
            if (!this.getConnStrSpecial("Master"))
                LoggerMessage<ConnectionRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Error al genera la cadena de conexión para Master", this);
        }
        /// <summary>
        /// Obtiene conexion a partir de un guid de empresa
        /// </summary>
        public bool initConnStrCompany(string guidCompany)
        {
            // An empty guid is rejected before any stored procedure runs, so spGetDD is never
            // called with it.
            if (guidCompany.Equals(""))
            {
                LoggerMessage<ConnectionRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Error es necesario un GUID de empresa para generar las conexiones a la base de datos", this);
                return false;
            }
            return this.getConnStrCompany(guidCompany);
        }
        
        /// <summary>
        /// Obtiene un string de conexion 
        /// Como string es uno de los parametros externos del web.config de la empresa 
        /// lo busca en dicho archivo
        /// </summary>
        private bool getConnStrSpecial(string lKey)
        {
            bool result = true;
            string cString;
            string key = lKey.ToLower();

            //Manda llamar la base de datos en controller
            cString = ProviderConnectionString.getConnectionStringSpecial(key);

            // An empty string from the provider means the key is not cached yet. Only then is a
            // connection string built and stored. A cached key returns true without being rebuilt.
            if (cString.Equals(""))
            {
                DbConnectionString dbConn = new DbConnectionString();
                //1.- obtener la conexión desde el web.config
                cString = _sqlExecuter.CreateConnectionString(key);
                // Matches the lowercased key, so "DB_Directory" and "Master" both land here. Any
                // other key fails after CreateConnectionString has already run, and nothing is
                // cached for it.
                switch (key)
                {
                    case "db_directory":
                        dbConn.dbDirectory = cString;
                        break;
                    case "master":
                        dbConn.master = cString;
                        break;
                    default:
                        result = false;
                        break;
                }
                if (!result)
                {
                    LoggerMessage<ConnectionRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "No se pudo generar la cadena de conexion para " + lKey, this);
                    return false;
                }
                //2.- guardar la conexión en la variable del server
                ProviderConnectionString.setConnectionString(key, dbConn);
            }
            return result;
        }

        /// <summary>
        /// Obtiene la conexión web.config de una empresa en especifico
        /// </summary>
        private bool getConnStrCompany(string guidCompany)
        {
            bool result = false;
            //se manda llamar el provider en un inicio para ver si esta en la memoria
            DbConnectionString connString = ProviderConnectionString.getConnectionStringCompany(guidCompany);
            this.spParams = new List<IDataParameter>();
            // A null result means this company's connections are not cached yet, so they are
            // loaded from DB_Directory.
            if (connString == null)
            {
                //Si no se encuentra en la memoria se busca en la base de datos
                DbConnectionString dbConn = new DbConnectionString();

                spParams.Add(new SqlParameter("@pGuid", guidCompany));
                DataTable dtCompaniesDB = dataContext.ExecuteStoredProcWithResultsDB("spGetDD", spParams, "DB_Directory");
                // If spGetDD returns no row for the guid, the method returns false without logging
                // anything.
                if (dtCompaniesDB.Rows.Count > 0)
                {
                    // A missing column gives string.Empty. Only the first row is read, even if
                    // spGetDD returns several.
                    dbConn.documentMetadata = (dtCompaniesDB.Columns.Contains("DB_DocumentsMetadata")) ? _sqlExecuter.CreateConnectionString(dtCompaniesDB.Rows[0]["DB_DocumentsMetadata"].ToString()) : string.Empty;
                    dbConn.documentContent = (dtCompaniesDB.Columns.Contains("DB_DocumentsContent")) ? _sqlExecuter.CreateConnectionString(dtCompaniesDB.Rows[0]["DB_DocumentsContent"].ToString()) : string.Empty;

                    dbConn.otherMetadata = (dtCompaniesDB.Columns.Contains("DB_OthersMetadata")) ? _sqlExecuter.CreateConnectionString(dtCompaniesDB.Rows[0]["DB_OthersMetadata"].ToString()) : string.Empty;
                    dbConn.otherContent = (dtCompaniesDB.Columns.Contains("DB_OthersContent")) ? _sqlExecuter.CreateConnectionString(dtCompaniesDB.Rows[0]["DB_OthersContent"].ToString()) : string.Empty;

                    // All four connections must be present. A partial set is logged and never
                    // cached, so the next call queries spGetDD again.
                    if (dbConn.documentMetadata.Equals("") || dbConn.documentContent.Equals("") || dbConn.otherMetadata.Equals("") || dbConn.otherContent.Equals(""))
                    {
                        LoggerMessage<ConnectionRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, "Error no se pudieron generar las conexiones para la empresa " + guidCompany, this);
                        return false;
                    }

                    //guardar en el provider de crontrolller las conexiones obtenidas de la DB
                    ProviderConnectionString.setConnectionString(guidCompany, dbConn);
                    result = true;
                }
            }
            else
            {
                result = true;
            }
            return result;
        }
    }
}
