/*
 * Runs a company merge as a background task. It first asks the DB_Directory database, through
 * spMergeCheckToContinue, whether a merge may start, and throws if not. It then starts a Task that
 * calls spMergeNew, a fixed chain of merge stored procedures and a content move. Progress and
 * failures are reported through ProviderDictionary entries keyed by the source company and the
 * process GUID. Every stored procedure call goes through the execMergeSP helpers, which reset the
 * inherited spParams list and return the integer in the first row's "result" column.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Reflection;

using DSLCommon;
using DSLCommon.ErrorHandling;
using AllaZa.SQLQM;
using DSLCommon.Parameters;
using DSLCommon.semaphore;

using MergeContentManager;

namespace AllaZa.Repository
{
    public class MergeRepository : RepositoryBase
    {
        /// <summary>
        /// A DataContext owned by this repository. Every helper runs its stored procedure through
        /// it against the "DB_Directory" connection key.
        /// </summary>
        private DataContext _dataContext;

        public MergeRepository()
            : base("")
        {
            _dataContext = new DataContext();
        }

        /// <summary>
        /// Returns the process GUID as soon as the background task is started, before any merge
        /// work runs. Callers use it to follow progress in ProviderDictionary. It throws
        /// StorageException only when the start check fails; failures inside the task are logged
        /// and recorded rather than thrown.
        /// </summary>
        public string merge(InputMergeCompanies data)
        {
            // guidProcess identifies this merge in every status entry and stored procedure call.
            // guidMigration is passed only to spMergeNew.
            string guidProcess = Guid.NewGuid().ToString();
            string guidMigration = Guid.NewGuid().ToString();

            // Any value other than 1 blocks the merge. That includes the 0 the helper returns when
            // the procedure yields no rows, a non-numeric result or an exception, so a failed
            // check is treated like a running merge.
            int result = execMergeSP("spMergeCheckToContinue");
            if (result != 1)
            {
                LoggerMessage<MergeRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, "No se permite más de un proceso de merge a la vez. Existe uno en ejecución", this);
                // The status is recorded before throwing, so anything reading the dictionary by
                // guidSource and guidProcess sees the refusal message.
                ProviderDictionary.setValueDictionaryProcess(data.guidSource, "0|0|0|||No se permite más de un proceso de merge a la vez. Existe uno en ejecución", ProviderProcess.Merge, guidProcess);

                StorageExceptionMsg msg = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.ERROR_MERGE,
                    message = "No se permite más de un proceso de merge a la vez",
                    cause = "No se permite más de un proceso de merge a la vez",
                    clientMessage = "No se permite más de un proceso de merge a la vez. Existe uno en ejecución",
                    type = StorageErrors.getDescription(AddErrorType._ERROR_CRITICAL),
                    category = StorageErrors.getDescription(AddErrorCategory._ERROR_SQLExceptions)
                };

                throw new StorageException("No se permite más de un proceso de merge a la vez", msg);
            }

            ProviderDictionary.canProcessProviderException(data.guidSource, ProviderProcess.Merge, guidProcess, ProviderADD.Merge, null);

            // The task is created cold and started explicitly below. Its closure captures data,
            // guidProcess and guidMigration, so it uses the values fixed at the call.
            Task mergeCompanies = new Task(() =>
            {
                LoggerMessage<MergeRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Inicia el merge entre el indice " + data.guidSource + " y " + data.guidDestiny, this);
                // spMergeNew is the only call that receives all four GUIDs. A 0 result ends the
                // task before any of the later procedures run.
                if (execMergeSP("spMergeNew", guidProcess, guidMigration, data.guidSource, data.guidDestiny) == 0)
                {
                    LoggerMessage<MergeRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Falló la ejecución del Stored Procedure spMergeNew", this);
                    // Cuando regresa 0, indica que encontró algún error, por lo que se guarda la descripción de ese error.
                    ProviderDictionary.setValueDictionaryProcess(data.guidSource, "0|0|0|||Falló la ejecución del Stored Procedure spMergeNew", ProviderProcess.Merge, guidProcess);
                    // Se actualiza el campo "Error" en la tabla "InternalMergeProcess" para que se detenga la consulta del progreso de carga
                    this.execMergeSP(guidProcess, "SPUpdProgress", -1, "Error");
                    return;
                }
                
                //Manda llamar los SPs para realizar el MERGE
                List<string> sps = new List<string>();
                // The order matters: each procedure runs only if every earlier one returned
                // non-zero. Each receives only @GuidProcess_Merge, so the procedures work from
                // whatever the earlier steps stored under that GUID.
                sps.Add("spMergeGetDocuments");
                sps.Add("spMergeApplyBussinesRules");
                sps.Add("spMergeAddNewDocs");
                sps.Add("spMergeOverWriteDocs");
                sps.Add("spMergeAppendExp");

                foreach (string sp in sps)
                {
                    // A failing step triggers the same three actions as a failing spMergeNew: log,
                    // record status, then set progress to -1 with "Error". It then returns, so the
                    // steps after it are skipped.
                    if (execMergeSP(sp, guidProcess, data.guidSource) == 0)
                    {
                        LoggerMessage<MergeRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Falló la ejecución del Stored Procedure " + sp, this);
                        // Cuando regresa 0, indica que encontró algún error, por lo que se guarda la descripción de ese error.
                        ProviderDictionary.setValueDictionaryProcess(data.guidSource, "0|0|0|||Falló la ejecución del Stored Procedure " + sp, ProviderProcess.Merge, guidProcess);
                        // Se actualiza el campo "Error" en la tabla "InternalMergeProcess" para que se detenga la consulta del progreso de carga
                        this.execMergeSP(guidProcess, "SPUpdProgress", -1, "Error");
                        return;
                    }
                }

                // Document content is moved from the source company to the destination. A false
                // result is logged and recorded but does not end the task, so spMergeEnd still
                // runs and the status below then replaces this message.
                if (!((IMergeContent)new MergeContent()).moveContentDoc(data.guidDestiny, data.guidSource, guidProcess, StorageType.CF))
                {
                    LoggerMessage<MergeRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "Error al mover los documentos del fuente al destino", this);
                    ProviderDictionary.setValueDictionaryProcess(data.guidSource, "0|0|0|||Error al mover los documentos del fuente al destino", ProviderProcess.Merge, guidProcess);
                }
                
                // The return value is not checked; the task reports success whatever spMergeEnd
                // returns.
                execMergeSPPercentage("spMergeEnd", guidProcess, data.guidSource);

                // On completion, the status keeps the same prefix as the error entries but carries
                // no message text.
                ProviderDictionary.setValueDictionaryProcess(data.guidSource, "0|0|0|||", ProviderProcess.Merge, guidProcess);
                LoggerMessage<MergeRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Termina el merge entre el indice " + data.guidSource + " y " + data.guidDestiny, this);
            });

            mergeCompanies.Start();

            return guidProcess;
        }

        #region Métodos Auxiliares - 18 Nov. 2014

        /// <summary>
        /// Ejecuta el merge
        /// </summary>
        private int execMergeSP(string spName)
        {
            // This overload is used for the start check and sends no parameters.
            int intResult = 0;
            try
            {
                this.spParams = new List<IDataParameter>();
                DataTable dt = this._dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    // If the row has no parsable "result", TryParse leaves intResult at 0, which
                    // callers read as failure.
                    Int32.TryParse(dt.Rows[0]["result"].ToString(), out intResult);
                }
            }
            catch (Exception ex)
            {
                intResult = 0;
                LoggerMessage<MergeRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return intResult;
        }

        private int execMergeSP(string spName, string guidProcess, string guidCompany)
        {
            int intResult = 0;
            try
            {
                this.spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidProcess_Merge", guidProcess));
                DataTable dt = this._dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    Int32.TryParse(dt.Rows[0]["result"].ToString(), out intResult);
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<MergeRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return intResult;
        }

        /// <summary>
        /// The stored procedure name is the second argument here, unlike the other overloads.
        /// Exceptions are swallowed without logging and give 0. merge calls it with progress -1 and
        /// "Error" to mark a failed process.
        /// </summary>
        private int execMergeSP(string guidProcess, string spName, int percentage, string description)
        {
            int intResult = 0;
            try
            {
                this.spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidProcess", guidProcess));
                spParams.Add(new SqlParameter("@Progress", percentage));
                spParams.Add(new SqlParameter("@StatusProc", description));
                DataTable dt = this._dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    Int32.TryParse(dt.Rows[0]["result"].ToString(), out intResult);
                }
            }
            catch (Exception)
            {
                intResult = 0;
            }
            return intResult;
        }

        /// <summary>
        /// Starts a merge record in the database. It is the only overload sending the migration,
        /// source and destination GUIDs along with the process GUID.
        /// </summary>
        private int execMergeSP(string spName, string guidProcess, string guidMigration, string guidSource, string guidDestiny)
        {
            int intResult = 0;
            try
            {
                this.spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidProcess_Merge", guidProcess));
                spParams.Add(new SqlParameter("@GuidMigrateProcess", guidMigration));
                spParams.Add(new SqlParameter("@GuidCompanySource", guidSource));
                spParams.Add(new SqlParameter("@GuidCompanyDestination", guidDestiny));

                DataTable dt = this._dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    Int32.TryParse(dt.Rows[0]["result"].ToString(), out intResult);
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<MergeRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return intResult;
        }

        /// <summary>
        /// Sends the same single parameter and follows the same result rules as the three-argument
        /// execMergeSP overload. merge uses it only for spMergeEnd.
        /// </summary>
        private int execMergeSPPercentage(string spName, string guidProcess, string guidCompany)
        {
            int intResult = 0;
            try
            {
                this.spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidProcess_Merge", guidProcess));
                DataTable dt = this._dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    Int32.TryParse(dt.Rows[0]["result"].ToString(), out intResult);
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<MergeRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return intResult;
        }
        #endregion
    }
}
