/*
 * Checks and upgrades the schema versions of one company's databases using stored procedures on
 * DB_Directory and ScriptApplier. getVersionSchemaDB reads the target version for each database
 * type, and getSchemaDBCompany reads the company's databases with template id, name and version.
 * isLastVersionSchemas and isPossibleUpdateSchemas compare those two reads. updateSchemaDB resets
 * the process-control rows, writes progress steps and applies scripts to four databases in a fixed
 * order, recording each outcome through ProviderDictionary under the given process guid. Each
 * helper replaces the inherited spParams list before its call, so parameters never carry from one
 * stored procedure into the next.
 */
using DSLCommon;
using DSLCommon.ErrorHandling;
using DSLCommon.semaphore;
using AllaZa.Repository.Parameters;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;


namespace AllaZa.Repository.Schema
{
    public class SchemaRepository : RepositoryBase
    {
        private string _spName;
        private string _guidEmpresa;

        public SchemaRepository(string guidCompany) : base(guidCompany)
        {
            _guidEmpresa = guidCompany;
            _spName = string.Empty;
        }

        /// <summary>
        /// Returns false if any row is off in either direction: template 4 rows are checked against
        /// DocumentMetadata and template 5 rows against Content. Rows with other templates are
        /// ignored, and an empty list returns true. Example: targets 2.1 and 1.2 with rows (4, 2.1)
        /// and (5, 1.0) give false. If getVersionSchemaDB failed, both targets stay 0, so any row
        /// with a non-zero version reads as outdated.
        /// </summary>
        public bool isLastVersionSchemas(string guidCompany)
        {
            bool valid = true;

            VersionSchemaDB versionSchemaDB = getVersionSchemaDB();
            List<SchemaDBCompany> schemaDBCompanyList = getSchemaDBCompany(guidCompany);
            foreach (SchemaDBCompany schemaDBCompany in schemaDBCompanyList)
            {
                if (schemaDBCompany.idTemplate == 4 && schemaDBCompany.schemaVersion != versionSchemaDB.DocumentMetadata)
                {
                    valid = false;
                    continue;
                }
                else if (schemaDBCompany.idTemplate == 5 && schemaDBCompany.schemaVersion != versionSchemaDB.Content)
                {
                    valid = false;
                    continue;
                }
            }

            return valid;
        }

        /// <summary>
        /// The steps are: clear control rows, progress 10, resolve four database names, then
        /// scripts for document metadata, other metadata, document content and other content. Each
        /// step must succeed before the next one runs. A failure logs, writes data plus a message
        /// to ProviderDictionary and returns false. Databases updated before the failing step keep
        /// their changes. forceUpdate is not read here.
        /// </summary>
        public bool updateSchemaDB(string guidCompany, string guidProcess, bool forceUpdate = false)
        {
            string message = string.Empty;
            // Every ProviderDictionary value written by this method starts with this fixed prefix.
            // Failures append their message right after it, and success writes the prefix alone.
            string data = "0|0|0|||";//Data inicial en caso de falla es decir cuando contiene '2|0 - 30|99|0|0|0|Mensaje'

            // Connection settings come from app settings through Util.DecodeValue. They are read
            // outside the try, so a failure here is thrown to the caller instead of being
            // recorded.
            string strServerName = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            string strUserName = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            string strPassword = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);

            //eliminar de la tabla tb_ProcessMonitor  
            deleteProcessControl(guidCompany);

            //guardar control del proceso en la tabla tb_ProcessMonitor
            
            saveProcessProgress(guidCompany, guidProcess, 10, "Incia el proceso de actualizacion");

            // deleteProcessControl and the first saveProcessProgress call above catch their own
            // errors, so a failure in either still lets the update go on.
            try
            {
                ScriptApplier.ScriptApplier sa = new ScriptApplier.ScriptApplier(strServerName, strUserName, strPassword, "DB_Directory");
                List<SchemaDBCompany> schemaDBCompanyList = getSchemaDBCompany(guidCompany);

                // The variables hold database names, not versions. A name is picked by template id
                // and by a case-sensitive "document" or "other" substring, and the first match
                // wins. Example: a template 5 row whose name contains "other" sets
                // dataBaseVersionOC.
                string dataBaseVersionDM = schemaDBCompanyList.Where(x => x.idTemplate == 4 && x.dbName.Contains("document")).Select(h => h.dbName).FirstOrDefault();
                string dataBaseVersionDC = schemaDBCompanyList.Where(x => x.idTemplate == 5 && x.dbName.Contains("document")).Select(h => h.dbName).FirstOrDefault();
                string dataBaseVersionOM = schemaDBCompanyList.Where(x => x.idTemplate == 4 && x.dbName.Contains("other")).Select(h => h.dbName).FirstOrDefault();
                string dataBaseVersionOC = schemaDBCompanyList.Where(x => x.idTemplate == 5 && x.dbName.Contains("other")).Select(h => h.dbName).FirstOrDefault();

                // The names are checked in the order DM, DC, OM, OC, and only the first missing
                // one is reported. No script has been applied at this point.
                if (dataBaseVersionDM == null)
                {
                    message = "Error al actualizar los esquemas de la empresa document metadata";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }
                else if (dataBaseVersionDC == null)
                {
                    message = "Error al actualizar los esquemas de la empresa document content";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }
                else if (dataBaseVersionOM == null)
                {
                    message = "Error al actualizar los esquemas de la empresa other metadata";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }
                else if (dataBaseVersionOC == null)
                {
                    message = "Error al actualizar los esquemas de la empresa other content";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }

                //actualizacion document_metadata
                saveProcessProgress(guidCompany, guidProcess, 25, "Actualizando esquema Metadata");
                // Only a return value of exactly 1 counts as success. Any other value stops the
                // update after the document metadata database.
                int resultUPDM = sa.ApplyFixForCompany("DocumentMetadata", dataBaseVersionDM);
                if (resultUPDM != 1)
                {
                    message = "Error al aplicar los scripts en empresa esquema document metadata";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }

                //actualizacion other_metadata
                saveProcessProgress(guidCompany, guidProcess, 50, "Actualizando esquema Metadata");
                // The other metadata database gets the same "DocumentMetadata" script set as the
                // document one.
                int resultUPOM = sa.ApplyFixForCompany("DocumentMetadata", dataBaseVersionOM);
                if (resultUPOM != 1)
                {
                    message = "Error al aplicar los scripts en empresa esquema other metadata";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }

                //actualizacion document_content
                saveProcessProgress(guidCompany, guidProcess, 50, "Actualizando esquema Metadata");
                // Both content databases use the "Content" script set, the document one first.
                int resultUPDC = sa.ApplyFixForCompany("Content", dataBaseVersionDC);
                if (resultUPDC != 1)
                {
                    message = "Error al aplicar los scripts en empresa esquema document content";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }

                //actualizacion other_content
                saveProcessProgress(guidCompany, guidProcess, 75, "Actualizando esquema Content");
                int resultUPOC = sa.ApplyFixForCompany("Content", dataBaseVersionOC);
                if (resultUPOC != 1)
                {
                    message = "Error al aplicar los scripts en empresa esquema other content";
                    LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, message, this);
                    ProviderDictionary.setValueDictionaryProcess(guidCompany, data + message, ProviderProcess.UpdateSchemas, guidProcess);
                    return false;
                }

                saveProcessProgress(guidCompany, guidProcess, 100, "Finaliza el proceso de actualización ");
                // Success writes the prefix with no message appended. The final progress row above
                // has already reached 100.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, data, ProviderProcess.UpdateSchemas, guidProcess);
            }
            catch (Exception ex)
            {
                // The exceptions caught here include the one getSchemaDBCompany rethrows. The
                // progress rows are left at whatever step was last written.
                ProviderDictionary.setValueDictionaryProcess(guidCompany, data + ex.Message, ProviderProcess.UpdateSchemas, guidProcess);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The company's databases must have a recorded version unless forceUpdate skips all
        /// checks. The first template 4 and template 5 versions are used, and a missing template
        /// defaults to 0, which passes. Only a downgrade is refused: target 3.0 against a company
        /// at 3.5 gives false, while equal versions pass. Errors from getSchemaDBCompany are not
        /// caught here.
        /// </summary>
        public bool isPossibleUpdateSchemas(string guidCompany, bool forceUpdate)
        {
            if (forceUpdate)
                return true;

            VersionSchemaDB versionSchemaDB = getVersionSchemaDB();

            List<SchemaDBCompany> schemaDBCompanyList = getSchemaDBCompany(guidCompany);
            if (schemaDBCompanyList.Count == 0)
            {
                LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "La empresa no cuenta con una version de esquemas", this);
                return false;
            }
            double dataBaseVersionDM = schemaDBCompanyList.Where(x => x.idTemplate == 4).Select(h => h.schemaVersion).FirstOrDefault();
            double dataBaseVersionDC = schemaDBCompanyList.Where(x => x.idTemplate == 5).Select(h => h.schemaVersion).FirstOrDefault();
            if (versionSchemaDB.DocumentMetadata < dataBaseVersionDM || versionSchemaDB.Content < dataBaseVersionDC)
            {
                LoggerMessage<SchemaRepository>.loggerError(MethodBase.GetCurrentMethod().Name, "No es posible actualizar una versión mayor en una versión menor", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls getProgressMigrate with no pause between calls. It returns the first value that is
        /// -1 or at least 100, and it keeps looping while neither appears.
        /// </summary>
        private int getPercentage(string guidCompany, string guidProcess)
        {
            MigrateRepository migrateRepo = new MigrateRepository(guidCompany);
            int percentage = 0;
            do
            {
                percentage = migrateRepo.getProgressMigrate(guidProcess);
            }
            while (percentage != -1 && percentage < 100);

            return percentage;
        }

        #region Private
        /// <summary>
        /// A later row of the same type overwrites an earlier one, and types other than
        /// DocumentMetadata or Content are ignored. CurrentVersion is parsed with the current
        /// culture. Errors are logged and swallowed, so fields not read stay 0.
        /// </summary>
        private VersionSchemaDB getVersionSchemaDB()
        {
            VersionSchemaDB lastVersionSchema = new VersionSchemaDB();
            try
            {
                spParams = new List<IDataParameter>();
                DataTable dtDataBaseType = dataContext.ExecuteStoredProcWithResults("spGetCurrentVersionSc", spParams, "DB_Directory");

                if (dtDataBaseType.Rows.Count > 0)
                {
                    foreach (DataRow row in dtDataBaseType.Rows)
                    {
                        // DBNull.ToString() returns "", so this read does not throw on a null
                        // column. The check below skips both null and empty types.
                        string dataBaseType = row["DataBaseType"].ToString();
                        if (!row.IsNull("DataBaseType") && !dataBaseType.Equals(""))
                        {
                            if (dataBaseType.Equals("DocumentMetadata"))
                                lastVersionSchema.DocumentMetadata = Convert.ToDouble(row["CurrentVersion"].ToString());
                            else if (dataBaseType.Equals("Content"))
                                lastVersionSchema.Content = Convert.ToDouble(row["CurrentVersion"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<SchemaRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }
            return lastVersionSchema;
        }

        /// <summary>
        /// Missing columns fall back to 0 or an empty name. An error is logged and passed on:
        /// an empty list would pass for schemas in their last version.
        /// </summary>
        private List<SchemaDBCompany> getSchemaDBCompany(string guidCompany)
        {
            List<SchemaDBCompany> schemaList = new List<SchemaDBCompany>();
            SchemaDBCompany schemaDBCompany = null;

            try
            {
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidCompany", guidCompany));
                DataTable dt = dataContext.ExecuteStoredProcWithResults("spGetDataBaseVersionForBackup", spParams, "DB_Directory");
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        schemaDBCompany = new SchemaDBCompany();
                        schemaDBCompany.idTemplate = dt.Columns.Contains("IdTemplate") ? Convert.ToInt32(row["IdTemplate"].ToString()) : 0;
                        schemaDBCompany.dbName = dt.Columns.Contains("DatabaseName") ? row["DatabaseName"].ToString() : string.Empty;
                        schemaDBCompany.schemaVersion = dt.Columns.Contains("Version") ? Convert.ToDouble(row["Version"].ToString()) : 0;
                        schemaList.Add(schemaDBCompany);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerMessage<SchemaRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                throw;
            }
            return schemaList;
        }

        private bool deleteProcessControl(string guidCompany)
        {
            try
            {
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidCompany", guidCompany));
                spParams.Add(new SqlParameter("@ProcessID", 7));

                dataContext.ExecuteStoredProc("spDelProcessControl", spParams, "DB_Directory");

                return true;
            }
            catch (Exception ex)
            {
                LoggerMessage<SchemaRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }

            return false;
        }

        /// <summary>
        /// Each call writes one progress row with status "Update" under process id 7. Errors are
        /// logged and swallowed, so a failed progress write never stops the schema update.
        /// </summary>
        private void saveProcessProgress(string guidCompany, string guidControl, int percentage, string ProcessDescription)
        {
            try
            {
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidControl", guidControl));
                spParams.Add(new SqlParameter("@GuidCompany", guidCompany));
                spParams.Add(new SqlParameter("@Percentage", percentage));
                spParams.Add(new SqlParameter("@ID_Process", 7));
                spParams.Add(new SqlParameter("@ProcessDescription", ProcessDescription));
                spParams.Add(new SqlParameter("@StatusProcess", "Update"));

                dataContext.ExecuteStoredProc("spProcessMonitor", spParams, "DB_Directory");
            }
            catch (Exception ex)
            {
                LoggerMessage<SchemaRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
            }

        }
        #endregion
    }
}
