/*
 * Reads a company's storage state and starts background maintenance on its databases through
 * stored procedures on DB_Directory. ApplyTunningActions registers a new process guid with
 * ProviderDictionary and checks the state first. It refuses to go on on a "0" result; otherwise it
 * runs spTunningApplyActions on a task and returns the guid before that task finishes. The task
 * writes the outcome to ProviderDictionary under that guid. getStorageState and
 * getStorageStateDescription map status codes "1" to "3" to a label and a text, and any other code
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using DSLCommon.semaphore;
using AllaZa.SQLQM;

namespace AllaZa.Repository
{
    /// <summary>
    /// GuidProcess holds the id of the latest ApplyTunningActions run on this instance. The
    /// properties are plain wrappers over the fields.
    /// </summary>
    class TunningRepository
    {
        #region Propertys
        string _spName;
        string _guidEmpresa;
        string _guidProcess;


        public string SpName
        {
            get { return _spName; }
            set { _spName = value; }
        }

        public string GuidEmpresa
        {
            get { return _guidEmpresa; }
            set { _guidEmpresa = value; }
        }

        public string GuidProcess
        {
            get { return _guidProcess; }
            set { _guidProcess = value; }
        }
        #endregion
        public TunningRepository(string guidempresa)
        {
            GuidEmpresa = guidempresa;
            GuidProcess = string.Empty;
            SpName = string.Empty;
        }


        /// <summary>
        /// Creates a new DataContext for each call and returns the stored procedure's table as it
        /// is. Errors are not caught here.
        /// </summary>
        public DataTable GetCompanyStorageState()
        {
            LoggerMessage<TunningRepository>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia proceso para obtener estado de base de datos: " + GuidEmpresa, this);
            DataContext dataContext = new DataContext();
            dataContext.GuidEmpresa = _guidEmpresa;
            List<IDataParameter> spParams = new List<IDataParameter>();
            spParams.Add(new SqlParameter("@GuidCompany", _guidEmpresa));

            DataTable tablaRetorno = dataContext.ExecuteStoredProcWithResults("spTunningGetCompanyStorageState", spParams, "DB_Directory");
            LoggerMessage<TunningRepository>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza proceso para obtener estado de base de datos: " + GuidEmpresa, this);

            return tablaRetorno;
        }

        public string ApplyTunningActions()
        {
            LoggerMessage<TunningRepository>.loggerStart(MethodBase.GetCurrentMethod().Name, "Incia el proceso para dar mantenimiento a la base de datos: " + GuidEmpresa, this);
            string data = "0|0|0|||";//Data inicial en caso de falla es decir cuando contiene '2|0- 30|99|0|0|0|Mensaje'
            // Each call makes a new id and overwrites GuidProcess.
            _guidProcess = Guid.NewGuid().ToString();
            DataContext dataContext = new DataContext();
            dataContext.GuidEmpresa = _guidEmpresa;

            //Dejar registrado en Dictionary el guidProcess
            ProviderDictionary.canProcessProviderException(_guidEmpresa, ProviderProcess.TunningDBProgress, GuidProcess, ProviderADD.AgregaDocumento, null);

            List<IDataParameter> spParams = new List<IDataParameter>();
            spParams.Add(new SqlParameter("@GuidCompany", _guidEmpresa));
            //Ejecutar SP consurlta para conocer el estado de base de datos
            DataTable tablaRetorno = dataContext.ExecuteStoredProcWithResults("spTunningGetCompanyStorageState", spParams, "DB_Directory");
            // Only the first row is read. Without a "Result" column or a row the value is empty,
            // which is not "0", so the run continues.
            var result = tablaRetorno.Columns.Contains("Result") && tablaRetorno.Rows.Count > 0 ? tablaRetorno.Rows[0]["Result"].ToString() : string.Empty;

            // Only the exact string "0" stops the run. That path records the prefix with no
            // message and then throws to the caller.
            if (result == "0")
            {
                tablaRetorno = null;
                ProviderDictionary.setValueDictionaryProcess(_guidEmpresa, data, ProviderProcess.TunningDBProgress, _guidProcess);
                throw new Exception("Error: No se puede validar el estado de las bases de datos de la empresa.");
            }

            //solo se ejecutará en caso de que el proceso arroge la necesidad de aplicar el tunning
            spParams.Add(new SqlParameter("@GuidProcess", _guidProcess));
            // The task keeps this run's id: a later call on the same instance replaces the field.
            string guidProcess = _guidProcess;

            //Realizar tunning en bases de datos de la mano con un hilo 
            Task.Factory.StartNew(() =>
            {
                // The task is not awaited, so its failures never reach the caller and are only
                // logged and recorded. The task reads _guidEmpresa and GuidEmpresa when it runs,
                // so changing GuidEmpresa before it ends changes the company it logs and records.
                LoggerMessage<TunningRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Incia el hilo para dar mantenimiento a la base de datos: " + GuidEmpresa, this);
                try
                {
                    // Reuses the list from the state query, which now also holds @GuidProcess,
                    // together with the same DataContext.
                    dataContext.ExecuteStoredProc("spTunningApplyActions", spParams, "DB_Directory");
                    ProviderDictionary.setValueDictionaryProcess(_guidEmpresa, data, ProviderProcess.TunningDBProgress, guidProcess);
                }
                catch (Exception ex)
                {
                    LoggerMessage<TunningRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                    // Failure records the prefix followed by the exception message, while success
                    // above records the prefix alone.
                    ProviderDictionary.setValueDictionaryProcess(_guidEmpresa, data + ex.Message, ProviderProcess.TunningDBProgress, guidProcess);
                }
                LoggerMessage<TunningRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Termina el hilo para dar mantenimiento a la base de datos: " + GuidEmpresa, this);
            });
            //llamar a la funcion por asyncrono
            LoggerMessage<TunningRepository>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina el proceso para dar mantenimiento a la base de datos: " + GuidEmpresa, this);
            // The task may still be running when this returns. Its outcome is known only from the
            // ProviderDictionary value written under this id.
            return _guidProcess;

        }

        /// <summary>
        /// Maps "1", "2" and "3" to Normal, Warning and Critical. Any other value, including null,
        /// throws.
        /// </summary>
        public string getStorageState(string status)
        {
            string state = string.Empty;

            switch (status)
            {
                case "1":
                    state = "Normal";
                    break;
                case "2":
                    state = "Warning";
                    break;
                case "3":
                    state = "Critical";
                    break;
                default:
                    throw new Exception("Error: No se puede validar el estado de las bases de datos de la empresa.");
            }
            return state;
        }

        /// <summary>
        /// Uses the same codes as getStorageState and returns a Spanish description for each. Any
        /// other code throws the same exception.
        /// </summary>
        public string getStorageStateDescription(string status)
        {
            string description = string.Empty;

            switch (status)
            {
                case "1":
                    description = "No es necesario realizar el mantenimiento de la base de datos";
                    break;
                case "2":
                    description = "Se recomienda realizar el mantenimiento de la base de datos para optimización";
                    break;
                case "3":
                    description = "Alerta es necesario realizar  el mantenimiento a la base de datos para optimización";
                    break;
                default:
                    throw new Exception("Error: No se puede validar el estado de las bases de datos de la empresa.");
            }
            return description;
        }


    }
}
