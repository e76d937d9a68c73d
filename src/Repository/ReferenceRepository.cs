/*
 * Builds, for one company index and process type, the list of documents whose UUID was found more
 * than once during a migration process, and caches it as a JSON file in the index's
 * "DuplicadosADD" folder. getJsonDuplicate first reads the company's process-control row from
 * DB_Directory. If that row already names a JSON file, the list is read back from disk. Otherwise
 * the duplicate rows are fetched and grouped by UUID, written to the file, the file name is stored
 * on the control row, and the source rows are deleted. Most steps log failures and return null, an
 * empty list or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AllaZa.Repository.Entities;
using Newtonsoft.Json;
using DSLCommon;
using DSLCommon.ErrorHandling;

namespace AllaZa.Repository
{
    public class ReferenceRepository : RepositoryBase
    {

        /// <summary>
        /// Shared by the query methods: each one reassigns it, and the inherited spParams, just
        /// before its own stored-procedure call, so both hold only the last call's values.
        /// </summary>
        private string _spName = string.Empty;
        private string _guidCompany = string.Empty;

        public ReferenceRepository(string guidCompany) : base(guidCompany)
        {
            _guidCompany = guidCompany;
        }

        /// <summary>
        /// Método que devuelve los documentos que tienen UUID duplicados
        /// </summary>
        /// <param name="process">Proceso a consultar</param>
        /// <param name="pathIndex">Ruta del indice</param>
        public List<OutputDuplicateEntity> getJsonDuplicate(ProcessType process, string pathIndex)
        {

            // A null result means the process-control lookup found no process; a non-null result
            // always carries the target file path, even when no file exists yet.
            var dataDuplicate = getDuplicateData(process, pathIndex);

            if (dataDuplicate == null)
            {
                LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, $"El indice {this._guidCompany} no ha a realizado el proceso de {Util.getDescription(process)}", this);
                return null;
            }

            // existsJson only says the control row names a file; the path read here is rebuilt
            // from RFC, company and start time, so it matches the stored file only while those
            // values are unchanged.
            if (dataDuplicate.existsJson)
                return createJsonFromFile(dataDuplicate.pathJson);

            return getListDuplicate(dataDuplicate.guidProcess, process, dataDuplicate.pathJson);
        }

        /// <summary>
        /// Método que devuelve un booleano si se creo el archivo JSON con UUIDs duplicados
        /// </summary>
        /// <param name="process">Proceso que se consultará</param>
        /// <param name="pathIndex">Ruta del índice</param>
        public bool createJsonDuplicate(ProcessType process, string pathIndex)
        {
            // Also returns true when the report already existed and was only read back, and false
            // when the file could not be read (null) or there were no duplicates.
            var list = getJsonDuplicate(process, pathIndex);
            return list != null && list.Count > 0;
        }

        private List<OutputDuplicateEntity> getListDuplicate(string guidProcess, ProcessType process, string pathJson)
        {
            var list = createJsonFromTable(guidProcess, process);

            if (list.Count == 0)
            {
                LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, $"El indice {this._guidCompany} no tuvo duplicados en el proceso de {Util.getDescription(process)}", this);
                return list;
            }

            var content = JsonConvert.SerializeObject(list);
            // A failed write keeps the rows, so a later call builds the report again.
            if (!saveJson(content, pathJson))
                return list;
            // The path is stored before the rows are deleted, so the next call takes the file
            // branch rather than querying rows that are gone.
            savePathJson(guidProcess, process, pathJson);
            deleteDuplicate(guidProcess, process);
            return list;
        }

        /// <summary>
        /// Metodo que devuelve la estructura con la información de la comparativa
        /// </summary>
        private DuplicateDataEntity getDuplicateData(ProcessType process, string pathIndex)
        {
            var duplicateData = new DuplicateDataEntity();
            // The folder is created on every call, even when the process turns out not to exist,
            // so an index path that cannot be created throws here, outside any catch.
            var pathJsonDir = Path.Combine(pathIndex, "DuplicadosADD");
            createDirectory(pathJsonDir);
            var processData = getProcessControl(process);

            // getProcessControl returns an empty entity rather than null when its query throws, so
            // a null or empty guidProcess is treated the same as "no process".
            if (processData == null || processData.guidProcess == null || processData.guidProcess.Equals(string.Empty))
            {
                LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, $"El indice {this._guidCompany} no ha realizado el proceso de {Util.getDescription(process)}", this);
                return null;
            }

            var jsonName = createJsonName(processData.rfc, processData.startDate);
            duplicateData.pathJson = Path.Combine(pathJsonDir, jsonName);
            duplicateData.guidProcess = processData.guidProcess;
            // Records only whether the control row carries a JSON name; the file's presence on
            // disk is not checked here.
            duplicateData.existsJson = processData.pathJson != null && !processData.pathJson.Equals(string.Empty);
            return duplicateData;
        }

        /// <summary>
        /// Metodo que devuelve un listado con los UUID duplicados de un archivo JSON
        /// </summary>
        /// <param name="pathJson">Ruta del Json</param>
        private List<OutputDuplicateEntity> createJsonFromFile(string pathJson)
        {
            List<OutputDuplicateEntity> duplicateRFC = null;

            try
            { 
                // A missing or unreadable file, or malformed JSON, lands in the catch and yields
                // null, which callers treat as "no list".
                duplicateRFC = JsonConvert.DeserializeObject<List<OutputDuplicateEntity>>(getContentFile(pathJson));
            }
            catch (Exception e)
            {
                LoggerMessage<ReferenceRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
            }
            return duplicateRFC;
        }

        /// <summary>
        /// Metodo que devuelve un listado con los UUID duplicados de la tabla MigradorLog
        /// </summary>
        private List<OutputDuplicateEntity> createJsonFromTable(string guidProcess, ProcessType process)
        {
            List<OutputDuplicateEntity> duplicateRFC = new List<OutputDuplicateEntity>();
            OutputDuplicateEntity item;
            var duplicates = getDuplicateDocuments(guidProcess, process);

            if (duplicates == null || duplicates.Count == 0)
            {
                LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "No se encontraron documentos duplicados", this);
                return duplicateRFC;
            }

            // Rows sharing a UUID collapse into one output item; for example, three rows with UUID
            // U produce a single item for U whose guidsOld has three entries.
            var uuids = duplicates.GroupBy(x => x.uuid);

            foreach (var row in uuids)
            {
                item = new OutputDuplicateEntity();
                List<string> guidsOld = new List<string>();
                string guidDocument = string.Empty;
                item.uuid = row.Key;

                foreach (var doc in row)
                {
                    // Overwritten on each row, so the item keeps the GuidDocumentInDB of the last
                    // row in the group.
                    guidDocument = doc.guidDocument;
                    guidsOld.Add(doc.guidDuplicateDoc);
                }

                item.guidDocument = guidDocument;
                item.guidsOld = guidsOld;
                duplicateRFC.Add(item);
            }

            return duplicateRFC;
        }

        private ProcessControlEntity getProcessControl(ProcessType process)
        {
            var processControl = new ProcessControlEntity();

            try
            {
                // A missing app setting makes ToString throw NullReferenceException, which the
                // catch turns into an empty entity with a null guidProcess.
                _spName = ConfigurationManager.AppSettings["SPGETHEADERMIGRATIONLOG"].ToString();
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@ProcessType", process));
                spParams.Add(new SqlParameter("@GuidCompanyParam", this._guidCompany));

                var content = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");

                if (content.Rows.Count == 0)
                {
                    LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, $"El indice {this._guidCompany} no tiene registros del proceso {Util.getDescription(process)}", this);
                    return null;
                }

                // Only the first returned row is used; fieldOrDefault maps DBNull to the type's
                // default, so a null RFC or start time still yields a usable string.
                processControl.rfc = fieldOrDefault<string>(content.Rows[0], "RFC");
                processControl.guidProcess = fieldOrDefault<Guid>(content.Rows[0], "GuidControl").ToString();
                // Hyphens replace the colons of the time so the value can sit in a Windows file
                // name built by createJsonName.
                processControl.startDate = fieldOrDefault<DateTime>(content.Rows[0], "FechaHoraInicio").ToString("yyyyMMddTHH-mm-ss");
                // The JSONName column is optional in the result set; when absent the process
                // counts as having no stored file.
                processControl.pathJson = content.Columns.Contains("JSONName") ? fieldOrDefault<string>(content.Rows[0], "JSONName") : string.Empty;
            }
            catch (Exception e)
            {
                LoggerMessage<ReferenceRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
            }

            return processControl;
        }

        private List<DuplicateDocumentEntity> getDuplicateDocuments(string guidProcess, ProcessType process)
        {
            List<DuplicateDocumentEntity> duplicateDocuments = new List<DuplicateDocumentEntity>();
            DuplicateDocumentEntity document;

            // Unlike the other query methods, this one has no catch, so a SQL failure propagates
            // to getJsonDuplicate's caller.
            _spName = "spGetDuplicateDocuments";
            spParams = new List<IDataParameter>();
            spParams.Add(new SqlParameter("@GuidProcess", guidProcess));
            spParams.Add(new SqlParameter("@Process", (int)process));

            var rows = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");

            if (rows.Rows.Count == 0)
            {
                LoggerMessage<ReferenceRepository>.loggerInfo(MethodBase.GetCurrentMethod().Name, "No se encontraron registros en la tabla de MigradorLog", this);
                // Returns null rather than an empty list on no rows; createJsonFromTable checks
                // for both.
                return null;
            }

            foreach (DataRow row in rows.Rows)
            {
                document = new DuplicateDocumentEntity();
                document.guidDuplicateDoc = fieldOrDefault<Guid>(row, "GuidDocumentDuplicado").ToString();
                document.guidDocument = fieldOrDefault<Guid>(row, "GuidDocumentInDB").ToString();
                document.uuid = fieldOrDefault<Guid>(row, "UUID").ToString();
                duplicateDocuments.Add(document);
            }

            return duplicateDocuments;
        }

        private bool deleteDuplicate(string guidProcess, ProcessType process)
        {
            try
            {
                _spName = "spDelDuplicateDocuments";
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidProcess", guidProcess));
                spParams.Add(new SqlParameter("@Process", (int)process));

                var rows = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");
                // Success is reported only when the first row's Result column equals 1; no rows, a
                // null Result or an exception all give false.
                if (rows.Rows.Count > 0)
                    return fieldOrDefault<int>(rows.Rows[0], "Result") == 1;
            }
            catch (Exception e)
            {
                LoggerMessage<ReferenceRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
            }

            return false;
        }

        private bool savePathJson(string guidProcess, ProcessType process, string pathJson)
        {
            try
            {
                // Stores pathJson, the full file path, on the control row identified by company,
                // process GUID and process type; true only when the procedure reports Result 1.
                _spName = "spUdpProcessControl";
                spParams = new List<IDataParameter>();
                spParams.Add(new SqlParameter("@GuidCompany", this._guidCompany));
                spParams.Add(new SqlParameter("@GuidProcess", guidProcess));
                spParams.Add(new SqlParameter("@Process", (int)process));
                spParams.Add(new SqlParameter("@PathJson", pathJson));

                var rows = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");
                if (rows.Rows.Count > 0)
                    return fieldOrDefault<int>(rows.Rows[0], "Result") == 1;
            }
            catch (Exception e)
            {
                LoggerMessage<ReferenceRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
            }

            return false;
        }

        private T fieldOrDefault<T>(DataRow row, string columnName)
        {
            // DBNull becomes default(T), for example null for string and 0 for int; a non-null
            // value of a different type makes Field<T> throw InvalidCastException.
            return !row.IsNull(columnName) ? row.Field<T>(columnName) : default(T);
        }

        private string getContentFile(string pathFile)
        {
            var content = string.Empty;

            // Throws if the file is missing or locked; the only caller, createJsonFromFile,
            // catches and logs this.
            using (var sr = new StreamReader(pathFile))
            {
                content = sr.ReadToEnd();
            }

            return content;
        }

        private bool saveJson(string content, string pathJson)
        {
            try
            {
                if (File.Exists(pathJson))
                {
                    // The old file is removed first because the writer below opens in append mode,
                    // which would otherwise add a second JSON array after the existing one.
                    File.Delete(pathJson);
                }

                using (StreamWriter sw = new StreamWriter(pathJson, true, Encoding.UTF8))
                {
                    // WriteLine adds a trailing newline, which JSON deserialization ignores as
                    // whitespace.
                    sw.WriteLine(content);
                }
                return true;
            }
            catch (Exception e)
            {
                LoggerMessage<ReferenceRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
                return false;
            }
        }

        private void createDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private string createJsonName(string rfc, string startDate)
        {
            // Produces "{rfc}_{company}_{start}.json"; a null RFC gives a name starting with an
            // underscore, and the same RFC, company and start time always map to the same file.
            return $"{rfc}_{this._guidCompany}_{startDate}.json";
        }
    }
}
