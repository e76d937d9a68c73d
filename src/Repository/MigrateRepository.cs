/*
 * Wraps the stored procedures and helpers that move a company's index into SQL, summarize or undo
 * that work, and report its progress. Methods that call procedures first set _spName and the
 * inherited spParams, so each call overwrites what the previous one set. startMigrateRestore reads
 * the ism.bak file under pathIndex/guidDSL for the source guid and RFC, then runs the Migrador
 * from Lucene to SQL. getProgressMigrate later reports that run by guidProcess.
 */
using DSLCommon;
using DSLCommon.ErrorHandling;
using DSLCommon.Parameters;
using AllaZa;
using Migrador;
using Migrador.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace AllaZa.Repository
{
    public class MigrateRepository : RepositoryBase
    {
        #region Process Variables Declaration
        private string _spName;
        /// <summary>
        /// Company guid from the constructor, copied into the migration input as guidempresa.
        /// </summary>
        private string _guidEmpresa;
        #endregion

        #region Constructor
        public MigrateRepository(string guidCompany)
            : base(guidCompany)
        {
            _spName = string.Empty;
            _guidEmpresa = guidCompany;
        }
        #endregion

        public DataTable getMigrateSummary(string GuidProcess, String guidempresa)
        {
            // When existDBDirectory reports false, an empty table is returned and no procedure
            // runs.
            if (!existDBDirectory())
            {
                return new DataTable();
            }
            // The procedure name comes from the spGetSummary app setting, unlike the fixed names
            // used by the other methods.
            _spName = System.Configuration.ConfigurationManager.AppSettings["spGetSummary"];
            this.spParams = new List<IDataParameter>()
            {
                 new System.Data.SqlClient.SqlParameter("@GuidProcess",GuidProcess),
                 new System.Data.SqlClient.SqlParameter("@GuidEmpresa",guidempresa)
            };


            return dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");
        }

        public int removeIndexDB(string guidDSL)
        {

            _spName = "spDeleteIndex";
            this.spParams = new List<IDataParameter>()
            {
                 new System.Data.SqlClient.SqlParameter("@GuidCompany",guidDSL)
            };

            DataTable dt = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "Master");
            int result = 0;
            // Result is read from the first row; a value that does not parse as an integer leaves
            // 0.
            int.TryParse(dt.Rows[0]["Result"].ToString(), out result);
            return result;
        }

        public void removeCompany(string guidDSL)
        {
            _spName = "spDelDD";
            this.spParams = new List<IDataParameter>()
            {
                 new System.Data.SqlClient.SqlParameter("@GuidCompany",guidDSL)
            };

            dataContext.ExecuteStoredProc(_spName, spParams, "DB_Directory");
        }

        public string getRFCFromIndex(string pathIndex, string guidDSL)
        {
            string rfc = string.Empty;
            // Any exception while opening or reading the backup is swallowed, so the caller gets
            // an empty string. When the file has no RFC tag entry, FirstOrDefault yields null
            // instead.
            try
            {
                ISMBakHelper iSMBakHelper = new ISMBakHelper(Path.Combine(Path.Combine(pathIndex, guidDSL), "ism.bak"));
                rfc = iSMBakHelper.getMemberTagsNode2().Where(k => k.Key.Equals("RFC")).Select(j => j.Value).FirstOrDefault();
            }
            catch (Exception)
            {
            }
            return rfc;
        }

        public string startMigrateRestore(string pathIndex, string guidDSL, string guidProcess, bool usedFromMerge = false)
        {
            // The path is pathIndex/guidDSL/ism.bak; for example, pathIndex idx and guidDSL abc
            // gives idx/abc/ism.bak.
            ISMBakHelper iSMBakHelper = new ISMBakHelper(Path.Combine(Path.Combine(pathIndex, guidDSL), "ism.bak"));

            InputDataMigrate inputData = new InputDataMigrate();
            string sourceGuid = iSMBakHelper.getISMNode("guid");
            // The RFC is read through a second helper on the same file and may be empty or null;
            // it is passed into the input as is.
            string rfc = getRFCFromIndex(pathIndex, guidDSL);

            inputData.fuente = "Lucene";
            inputData.destino = "SQL";
            inputData.rfc = rfc;
            inputData.guidempresa = this._guidEmpresa;

            // The last constructor argument is true only when the call does not come from a merge.
            // Migrate runs to its end before the source guid is returned.
            Migrador.Migrador migrador = new Migrador.Migrador(inputData, pathIndex, guidProcess, !usedFromMerge);
            migrador.Migrate(guidProcess, false);

            return sourceGuid;
        }

        public int getProgressMigrate(string guidProcess)
        {
            StoredProcOperations operations = new StoredProcOperations("");
            dynamic result = operations.GetProcessMonitorInt(guidProcess);
            string process = DSLCommon.semaphore.ProviderDictionary.getStatusDictionaryProcess();

            // Status entries are separated by ';' in one string, and the first entry containing
            // guidProcess is kept. For example, for guidProcess a, the entry 'a|1|2|3|4|5|boom'
            // splits into seven parts with 'boom' last.
            string statusProcess = (!process.Equals(";") ? process.Split(';')
                 : new string[] { string.Empty })
                  .Where(x => x.Contains(guidProcess))
                  .Select(j => j)
                  .FirstOrDefault();

            string[] query = statusProcess != null ? statusProcess.Split('|') : new string[] { };

            // A seven-part entry with a non-empty seventh part counts as a failure: it is logged
            // and -1 is returned before the monitor values are used.
            if (query.Length == 7 && !query[6].Equals(""))
            {
                LoggerMessage<MigrateRepository>.loggerError(System.Reflection.MethodBase.GetCurrentMethod().Name, query[6], this);
                return -1;
            }

            // Because result is dynamic, status and progress are read only when isPropertyExist
            // finds them; a missing progress yields 0.
            var status = operations.isPropertyExist(result, "status") ? result.status : "";
            string statusStr = status;
            operations.getActionPercentage(statusStr);

            return operations.isPropertyExist(result, "progress") ? Convert.ToInt32(result.progress) : 0;
        }
    }
}
