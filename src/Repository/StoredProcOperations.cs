/*
 * Runs the stored procedures and catalog queries for documents, links between documents, process
 * monitoring and migration logs, and reads details back out of the XML files those logs point to.
 * Most database methods take a procedure name from appSettings or use a fixed one, rebuild the
 * spName and spParams state, and run it through dataContext. The target database is chosen either
 * by a name such as "DB_Directory" or by a DatabaseType. GetProcessMonitorInt runs its database
 * work under a static lock and keeps results in a static cache that all instances share.
 * getMigratorLog chains several procedures and passes the detail rows to procesDetailMigratorLog,
 * which sends each file to getDetailDoc or getDetaiOther to pull attributes through Util.
 */
namespace AllaZa.Repository
{
    
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using DigitalStorage.SQL.QM;
    using AllaZa.SQLQM;
    using AllaZa.Repository.Parameters;
    using System.Data.SqlClient;
    using System.Configuration;
    using DigitalStorage.SQL.QM.ADD.Interface;
    using DSLCommon.Base;
    using DSLCommon.ErrorHandling;
    using System.Dynamic;
    using SaciLog;
    using Migrador;
    using DSLCommon;
    using System.Globalization;
/// <summary>
/// Perform all the operations necessary to manage the database.
/// </summary>
    public class StoredProcOperations: RepositoryBase
    {
        

        /// <summary>
        /// Name of the procedure for the current call. Each method overwrites it before executing,
        /// so it only holds the last call's name. DeleteReference, NewDocument and UpdDocument
        /// declare a local spName instead and leave this field as it was.
        /// </summary>
        private string spName = string.Empty;

        /// <summary>
        /// Static lock object shared by every instance. GetProcessMonitorInt holds it while it runs
        /// its existence checks and the monitor procedure, so those round trips from all instances
        /// run one at a time.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Static cache of GetProcessMonitorInt results, keyed by the guidprocess string and shared
        /// across instances. The constructor argument 5 is passed through as it stands.
        /// </summary>
        static LocalCache<object> cache = new LocalCache<object>(5);

        /// <summary>
        /// Initializes a new instance of the <see cref="StoredProcOperations"/> class.
        /// </summary>
        /// <param name="GuidEmpresa">The unique identifier empresa.</param>
        public StoredProcOperations(string GuidEmpresa) : base(GuidEmpresa) { }

        /// <summary>
        /// Adds the document.
        /// </summary>
        /// <param name="tipoDocuemnto">Type document.</param>
        /// <param name="fileName">Name file.</param>
        public void AddDocument(string tipoDocuemnto, string fileName)
        {
            // Reads the procedure name from appSettings. If the key is missing, the indexer
            // returns null and ToString throws NullReferenceException; every method here that
            // calls ToString on an AppSettings value has this precondition.
            spName = ConfigurationManager.AppSettings["Document.InsUpd"].ToString();
            // A fresh list for each call, so parameters from an earlier method on this instance
            // never reach this procedure.
            spParams = new List<IDataParameter>();

            spParams.Add(new SqlParameter("@pXmlFile", fileName));
            dataContext.ExecuteStoredProc(spName, spParams, string.Empty);
        }

        /// <summary>
        /// Actualiza metadatos de un documento.
        /// </summary>
        /// <param name="guiddoc">The unique identifier document.</param>
        /// <param name="values">The values whit changes.</param>
        public int UpdateDocumentMetadata(string guiddoc, string values)
        {
            // This default of 0 is what the method returns when the procedure yields no rows.
            var result = 0;
            spName = ConfigurationManager.AppSettings["Document.Update"].ToString();
            spParams = new List<IDataParameter>();

            spParams.Add(new SqlParameter("@GuidDocument", guiddoc));
            spParams.Add(new SqlParameter("@Values", values));

            // Scans the result rows and keeps the last Resultado, but stops at the first row whose
            // Resultado is 2 or 4 so that value wins. Rows 1, 4, 1 return 4; rows 1, 3 return 3.
            // Convert.ToInt32 throws FormatException on a non-numeric Resultado.
            foreach (var item in dataContext.ExecuteStoredProcWithResults(spName, spParams).Rows)
            {
                result = Convert.ToInt32((((DataRow)item)["Resultado"]).ToString());
                if (result == 2)
                    break;
                if (result == 4)
                    break;
            }
            return result;
        }

        public int UpdateDocumentMetadata(string guiddoc, DSLCommon.Parameters.InputArrayMetadata values)
        {
            int result = 0;
            spName = ConfigurationManager.AppSettings["Document.Update"].ToString();
            spParams = new List<IDataParameter>();

            spParams.Add(new SqlParameter("@GuidDocument", guiddoc));
            foreach (DSLCommon.Parameters.MetadataParameter item in values.data)
            {
                // Maps each incoming Field to a dictionary element and uses that element's
                // CampoADD as the SQL parameter name. GetDictionaryElement must return an element
                // for every Field sent, because CampoADD is read from it with no null check.
                IDiccionarioElement element = DictionaryMapContext.Instance.GetDictionaryElement(item.Field);
                // Blank or whitespace values are written back as string.Empty on the caller's own
                // MetadataParameter, so the input object changes and the procedure receives an
                // empty string for that field.
                item.Value = string.IsNullOrWhiteSpace(item.Value) ? string.Empty : item.Value;
                spParams.Add(new SqlParameter("@" + element.CampoADD, item.Value));
            }

            // Same stopping rule as the other overload: 2 or 4 ends the scan; otherwise the method
            // returns the last row's Resultado, or 0 when there are no rows.
            foreach (var item in dataContext.ExecuteStoredProcWithResults(spName, spParams).Rows)
            {
                result = Convert.ToInt32((((DataRow)item)["Resultado"]).ToString());
                if (result == 2)
                    break;
                if (result == 4)
                    break;
            }
            return result;
        }

        /// <summary>
        /// "Eliminación lógica de un documento.
        /// </summary>
        /// <param name="guiddoc">The unique identifier document.</param>
        public void DeleteDocument(string guiddoc)
        {
            // Uses the DocumentoCFDI.Delete procedure with @pbDeleteDocument fixed at 1, whatever
            // the document type.
            spName = ConfigurationManager.AppSettings["DocumentoCFDI.Delete"].ToString();
            spParams = new List<IDataParameter>();        

            spParams.Add(new SqlParameter("@puGuidDocument", guiddoc));
            spParams.Add(new SqlParameter("@pbDeleteDocument", 1));
            dataContext.ExecuteStoredProc(spName, spParams, string.Empty);
        }

        /// <summary>
        /// Updates the document.
        /// </summary>
        /// <param name="guiddoc">The unique identifier document.</param>
        /// <param name="values">The values withs change.</param>
        public void UpdateDocument(string guiddoc, string values)
        {
            // Runs the same Document.Update procedure as UpdateDocumentMetadata, but through
            // ExecuteStoredProc, so any Resultado rows are not read here.
            spName = ConfigurationManager.AppSettings["Document.Update"].ToString();
            spParams = new List<IDataParameter>();

            spParams.Add(new SqlParameter("@GuidDocument", guiddoc));
            spParams.Add(new SqlParameter("@Values", values));
           

            dataContext.ExecuteStoredProc(spName, spParams, string.Empty);
        }

        /// <summary>
        /// Updates the reference.
        /// </summary>
        /// <param name="guiddoc">The unique identifier document.</param>
        /// <param name="datatoupdate">The datatoupdate.</param>
        public void UpdateReference(string guiddoc, List<InputParameter> datatoupdate)
        {
            spName = ConfigurationManager.AppSettings["Reference.InsUpd"].ToString();
            spParams = new List<IDataParameter>();

            // Each value is found by its Field name. All five names (Guid_Relacionado,
            // Guid_Pertenece, ApplicationType, Comment, TimeStamp) must be present: FirstOrDefault
            // yields null for a missing one, and reading Value then throws NullReferenceException.
            // If a name repeats, only the first entry counts.
            spParams.Add(new SqlParameter("@Guid_Relacionado", datatoupdate.Where(d => d.Field == "Guid_Relacionado").FirstOrDefault().Value));
            spParams.Add(new SqlParameter("@Guid_Pertenece", datatoupdate.Where(d => d.Field == "Guid_Pertenece").FirstOrDefault().Value));
            spParams.Add(new SqlParameter("@ApplicationType", datatoupdate.Where(d => d.Field == "ApplicationType").FirstOrDefault().Value));
            spParams.Add(new SqlParameter("@Comment", datatoupdate.Where(d => d.Field == "Comment").FirstOrDefault().Value));
            spParams.Add(new SqlParameter("@TimeStamp", datatoupdate.Where(d => d.Field == "TimeStamp").FirstOrDefault().Value));


            dataContext.ExecuteStoredProc(spName, spParams, string.Empty);
        }

        public int UpdateReference(string  guidempresa, string  guiddoc, DSLCommon.Parameters.InputDataReference datatoupdate)
        {
            int result = 0;
            // With no association list there is nothing to link, so 0 is returned without touching
            // the database.
            if (datatoupdate.association == null)
            {
                return result;
            }
            int j = 0;
            // Batch size: the association list reaches the procedure at most 200 GUIDs per call.
            int lengthToSplit = 200;
            // GroupBy gives each element the key j++ / 200 in enumeration order, so indexes 0-199
            // form group 0, 200-399 form group 1, and so on. 450 GUIDs become three batches of
            // 200, 200 and 50. The captured counter only works because ToList materializes the
            // query once, here.
            var streams = datatoupdate.association.GroupBy(s => j++ / lengthToSplit).Select(g => g.ToList()).ToList();

            foreach (var list in streams)
            {
                // Each batch becomes one comma-separated string sent as @RelatedGuidDocuments;
                // GUIDs a, b and c give "a,b,c".
                var guidslist = string.Join(",", list);
                // The procedure name and parameter list are rebuilt for every batch, so each call
                // carries only its own batch.
                spName = ConfigurationManager.AppSettings["Reference.Create"].ToString();
                spParams = new List<IDataParameter>();

                spParams.Add(new SqlParameter("@GuidRel", datatoupdate.guid));
                spParams.Add(new SqlParameter("@RelatedGuidDocuments", guidslist));
                spParams.Add(new SqlParameter("@ApplicationType", datatoupdate.applicationtype));
                spParams.Add(new SqlParameter("@TipoDoc", datatoupdate.tipodoc));
                spParams.Add(new SqlParameter("@Fecha", datatoupdate.fecha));
                spParams.Add(new SqlParameter("@Comment", datatoupdate.comment));

                // The nine application-document parameters are added only when docapp is present.
                // Otherwise the procedure receives just the six common ones.
                if (datatoupdate.docapp != null)
                {
                    spParams.Add(new SqlParameter("@Tipo", datatoupdate.docapp.tipo));
                    spParams.Add(new SqlParameter("@Subtipo", datatoupdate.docapp.subtipo));
                    spParams.Add(new SqlParameter("@Ejercicio", datatoupdate.docapp.ejercicio));
                    spParams.Add(new SqlParameter("@Periodo", datatoupdate.docapp.periodo));
                    spParams.Add(new SqlParameter("@Numero", datatoupdate.docapp.numero));
                    spParams.Add(new SqlParameter("@Subtiponumero", datatoupdate.docapp.subtiponumero));
                    spParams.Add(new SqlParameter("@Cuenta", datatoupdate.docapp.cuenta));
                    spParams.Add(new SqlParameter("@Folio", datatoupdate.docapp.folio));
                    spParams.Add(new SqlParameter("@Responsable", datatoupdate.docapp.responsable));
                }
                // Runs against the DatabaseType.OTHER database. result takes the "result" column
                // of the last row returned and keeps its previous value if the batch returns no
                // rows.
                var selec = dataContext.ExecuteStoredProcWithResults(spName, spParams, DatabaseType.OTHER);
                foreach (DataRow row in selec.Rows)
                {
                    result = Convert.ToInt32((row["result"]).ToString());
                }

                // A batch result of 0 ends the loop and returns 0 at once. Batches already sent
                // stay applied and later ones are never sent: with 450 GUIDs and a 0 on the second
                // batch, 400 GUIDs are sent and the last 50 are skipped.
                if (result ==0)
                    return result;

            }
            return result;
        }

        public int DeleteReference(string  guiddoc, string  guiddocs)
        {
            // The guiddocs string goes to the procedure as it is, in one call with no batching.
            // The method returns the "result" column of the last row, or 0 when no rows come back.
            int result = 0;
            spParams = new List<IDataParameter>();

            // A local spName shadows the field here, and the AppSettings value is used without
            // ToString. A missing key therefore hands a null procedure name to dataContext instead
            // of throwing at this line.
            string spName = ConfigurationManager.AppSettings["Reference.Delete"];

            spParams.Add(new SqlParameter("@pGuidDocument", guiddoc));
            spParams.Add(new SqlParameter("@RelatedGuidDocuments", guiddocs));

            var selec = dataContext.ExecuteStoredProcWithResults(spName, spParams, DatabaseType.OTHER);
            foreach (DataRow row in selec.Rows)
            {
                result = Convert.ToInt32((row["result"]).ToString());
            }
            return result;
        }

        public DataTable GetProcessMonitor(string guidprocess)
        {
            int exists = 0;

            #region Valida existan las bases del modulos y los procedimientos de Direcotry
            // Queries sys.databases through the Master context to learn whether DB_Directory
            // exists. Database names are unique and COUNT(1) yields one row, so exists ends as 0
            // or 1.
            DataTable resultados = dataContext.ExecuteQueryText("SELECT COUNT(1) Avance FROM sys.databases WHERE name = 'DB_Directory'", "Master");
            foreach (DataRow item in resultados.Rows)
            {
                exists = int.Parse(item["Avance"].ToString());
            }
            // Null tells the caller the monitoring database is absent, and no procedure call is
            // attempted.
            if (exists == 0)
                return null;

           

            // Second guard, inside DB_Directory: sys.objects must list an object named
            // spGetProcessMonitorInt, or the method returns null again.
            resultados = dataContext.ExecuteQueryText("SELECT COUNT(1) Avance FROM sys.objects WHERE name = 'spGetProcessMonitorInt'", "DB_Directory");
            foreach (DataRow item in resultados.Rows)
            {
                exists = int.Parse(item["Avance"].ToString());
            }
            if (exists == 0)
                return null;
            #endregion

            // Fixed procedure name in DB_Directory rather than an appSettings key. The DataTable
            // it produces is returned unchanged.
            spName = "dbo.spGetProcessMonitor";
            spParams = new List<IDataParameter>();

            spParams.Add(new SqlParameter("@GuidControl", guidprocess));
            

            return dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
        }


        /// <summary>
        /// Returns an ExpandoObject with progress, countFiles, processFiles and status, and serves
        /// repeated requests for the same guidprocess from the static cache.
        /// </summary>
        public dynamic GetProcessMonitorInt(string guidprocess)
        {
            dynamic result = new ExpandoObject();
            // The cache is checked before taking the lock, so a hit never waits on other callers.
            // Two callers that miss at the same time both run the queries, one after the other,
            // and both store their result.
            if (cache.TryGet(guidprocess, out result))
            {
                return result;
            }
            // Reassigned because TryGet must write to its out parameter even on a miss, which
            // replaces the ExpandoObject made above.
            result = new ExpandoObject();

            // Holding the static syncRoot means only one caller, across all instances, runs these
            // checks and the procedure at a time.
            lock (syncRoot)
            {
                try
                {
                    #region Valida existan las bases del modulos y los procedimientos de Direcotry
                    int exists = 0;
                    LoggerMessage<StoredProcOperations>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("valida si existe DB_Directory en SQL"), this);
                    DataTable resultados = dataContext.ExecuteQueryText("SELECT COUNT(1) Avance FROM sys.databases WHERE name = 'DB_Directory'", "Master");
                    foreach (DataRow item in resultados.Rows)
                    {
                        exists = int.Parse(item["Avance"].ToString());
                    }
                    // When DB_Directory is missing, the method returns the integer 0, not an
                    // ExpandoObject, and caches nothing. Callers that read result.progress must be
                    // ready for that shape.
                    if (exists == 0)
                        return 0;

                    

                    LoggerMessage<StoredProcOperations>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("valida si existe el procedimiento spGetProcessMonitorInt en  DB_Directory"), this);
                    resultados = dataContext.ExecuteQueryText("SELECT COUNT(1) Avance FROM sys.objects WHERE name = 'spGetProcessMonitorInt'", "DB_Directory");
                    foreach (DataRow item in resultados.Rows)
                    {
                        exists = int.Parse(item["Avance"].ToString());
                    }
                    // Same integer-0 return when the procedure is absent. Nothing is cached, so
                    // the next call queries again.
                    if (exists == 0)
                        return 0;
                    #endregion


                    LoggerMessage<StoredProcOperations>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("se ejecuta el procedimiento spGetProcessMonitorInt en  DB_Directory"), this);

                    spName = "dbo.spGetProcessMonitorInt";
                    spParams = new List<IDataParameter>();

                    spParams.Add(new SqlParameter("@GuidControl", guidprocess));

                    DataTable dt = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                    // Only the first row is read, and only when an Avance column is present.
                    // Avance 40, TotalExtracted 100, TotalDocs 40 and StatusProcess "Migrate" give
                    // progress 40, countFiles 100, processFiles 40 and status "Migrate". A
                    // non-numeric cell makes long.Parse throw, which lands in the general catch
                    // below.
                    if (dt.Rows.Count > 0 && dt.Columns.Contains("Avance"))
                    {
                        result.progress = long.Parse(dt.Rows[0]["Avance"].ToString());
                        result.countFiles = long.Parse(dt.Rows[0]["TotalExtracted"].ToString());
                        result.processFiles = long.Parse(dt.Rows[0]["TotalDocs"].ToString());
                        result.status = dt.Rows[0]["StatusProcess"].ToString();
                    }
                    else
                    if (dt.Columns.Contains("Description"))
                    {
                        // A Description column in place of Avance is treated as a message from the
                        // procedure and only logged. result then has no properties, which
                        // isPropertyExist can detect.
                        LoggerMessage<StoredProcOperations>.loggerInfo(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            string.Format("{0}. guidcontrol: {1}",
                                            dt.Rows[0]["Description"].ToString(), guidprocess)
                              , this);
                    }

                    // Both a filled result and one without properties are cached, so a Description
                    // answer is served from the cache on later calls just like real progress.
                    cache.AddOrUpdate(guidprocess, result);

                    return result;
                }
                catch (SqlException sqlEx) { throw sqlEx; }
                catch (Exception ex)
                {
                    // Any failure other than SqlException, such as a parse error above, is logged
                    // as critical and answered with a zeroed result that is not cached, so the
                    // next call tries the database again. A SqlException is rethrown by the
                    // previous catch instead.
                    LoggerMessage<StoredProcOperations>.loggerCritical(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        string.Format("Error desconocido: {0}",
                                      ex.Message)
                          , this);

                    result.progress = 0;
                    result.countFiles = 0;
                    result.processFiles = 0;
                    result.status = "";

                    return result;
                }
            }
        }

       
        /// <summary>
        /// Tests whether a dynamic value has a member. An ExpandoObject is checked through its key
        /// dictionary, because its members are not CLR properties; any other object is checked by
        /// reflection on its public properties. This matters for GetProcessMonitorInt results,
        /// which may have no properties.
        /// </summary>
        public bool isPropertyExist(dynamic obj, string property)
        {
            if (obj is ExpandoObject)
                return ((IDictionary<string, object>)obj).ContainsKey(property);

            return obj.GetType().GetProperty(property) != null;
        }

        public OutputMigratorLog getMigratorLog(string processType, string guidCompany)
        {
            OutputMigratorLog resultLog = new OutputMigratorLog();

            spName = ConfigurationManager.AppSettings["SPGETHEADERMIGRATIONLOG"].ToString();
            spParams = new List<IDataParameter>();

            Int32 integerParam;
            // processType must name a ProcessType member, matched without regard to case; an
            // unknown name makes Enum.Parse throw ArgumentException. The member's integer value is
            // sent as a string, so a member with value 2 goes out as "2".
            integerParam = (int)(ProcessType)Enum.Parse(typeof(ProcessType), processType.ToLower(), true);

            spParams.Add(new SqlParameter("@ProcessType", integerParam.ToString()));
            spParams.Add(new SqlParameter("@GuidCompanyParam", guidCompany));
            DataTable resultados = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");

            //Si el resultado esta vacío.
            if (resultados.Rows.Count == 0)
            {
                // No header row means there is no process to report, and null is returned before
                // any detail query runs.
                return null;
            }
            else
            {
                // If there are several header rows, each overwrites the same fields, so the last
                // row's values are kept.
                foreach (DataRow resultRow in resultados.Rows)
                {
                    resultLog.fechaInicio = resultRow["FechaHoraInicio"].ToString();
                    resultLog.fechaTermino = resultRow["FechaHoraTermino"].ToString();
                    resultLog.aliasCompany = resultRow["Alias"].ToString();
                    resultLog.idProcess = resultRow["GuidControl"].ToString();
                    resultLog.rfc = resultRow["RFC"].ToString();
                    resultLog.logName = resultRow["LogName"].ToString();
                }
            }


            // A non-blank logName returns the header fields alone. A blank one triggers the four
            // queries below, and only then are the totals and detail lists filled.
            if (string.IsNullOrWhiteSpace(resultLog.logName))
            {
                
                // The same DataTable variable and parameter list are emptied and reused between
                // procedures, so each call sees only its own parameters.
                resultados.Clear();
                spParams.Clear();

                //Sacar el detalle hay que ejecutar uno por uno
                spName = ConfigurationManager.AppSettings["SPGETMIGRADORLOG"].ToString();
                // The detail procedure runs once for each IsVr value. IsVr 0 is set through Value
                // on a BigInt-typed parameter because passing a literal 0 to the constructor would
                // select the SqlDbType overload and leave the value unset. IsVr 1 below uses the
                // object overload without that problem.
                spParams.Add(new SqlParameter("@GuidProcess", resultLog.idProcess));
                // First run with IsVr 0: the detail rows.
                spParams.Add(new SqlParameter("@IsVr", SqlDbType.BigInt) { Value = 0 });
                resultados = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");

                if (resultados.Rows.Count > 0)
                {
                    // Detail rows become the detailDocs and detailOthers lists. With no rows, both
                    // lists stay unassigned on resultLog.
                    procesDetailMigratorLog(ref resultLog, resultados);
                }

                resultados.Clear();
                spParams.Clear();

                spName = ConfigurationManager.AppSettings["SPGETMIGRADORLOG"].ToString();
                spParams.Add(new SqlParameter("@GuidProcess", resultLog.idProcess));
                spParams.Add(new SqlParameter("@IsVr", 1));
                resultados = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");
                // With IsVr 1 only the number of rows is used: 7 rows give totalValidationRes "7".
                resultLog.totalValidationRes = resultados.Rows.Count.ToString();

                resultados.Clear();
                spParams.Clear();
                spParams.Add(new SqlParameter("@GuidProcess", resultLog.idProcess));
                spParams.Add(new SqlParameter("@GuidEmpresa", guidCompany));
                spName = ConfigurationManager.AppSettings["SPGETRESUMEN"].ToString();
                resultados = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");

                // Only the first row of the summary is read for the good, total and error document
                // counts. With no rows, those three fields stay unset.
                foreach (DataRow resultRow in resultados.Rows)
                {
                    resultLog.totalConvDocs = resultRow["Buenos"].ToString();
                    resultLog.totalDocs = resultRow["Todos"].ToString();
                    resultLog.totalFailDocs = resultRow["Errores"].ToString();
                    break;//Este procedimiento solo debe de arrojar uno
                }

                resultados.Clear();
                spParams.Clear();
                spParams.Add(new SqlParameter("@GuidCompany", guidCompany));
                spName = ConfigurationManager.AppSettings["spCountDocByType"].ToString();
                resultados = dataContext.ExecuteStoredProcWithResults(spName, spParams, "DB_Directory");

                // One CountDocs entry per row of the per-type count, in the procedure's row order.
                // The list is empty rather than null when no rows come back.
                resultLog.detailCountDocs = new List<CountDocs>();

                foreach (DataRow resultRow in resultados.Rows)
                {
                    CountDocs cd = new CountDocs();
                    cd.TypeDoc = resultRow["DocType"].ToString();
                    cd.NumberDocs = resultRow["NumDocs"].ToString();
                    resultLog.detailCountDocs.Add(cd);
                    cd = null;
                }

                resultados.Clear();

                return resultLog;
            }
            else
            {
                return resultLog;
            }
          
        }

        public bool setLogName(string LogName, string GuidControl) 
        {
            spParams.Clear();
            spParams.Add(new SqlParameter("GuidControl", GuidControl));
            spParams.Add(new SqlParameter("LogName", LogName));
            spName = ConfigurationManager.AppSettings["SPSETLOGNAME"].ToString();

            // Stores LogName for GuidControl in DB_Directory. The method returns false only when
            // ExecuteStoredProc reports the string "0"; any other value counts as success.
            var result = dataContext.ExecuteStoredProc(spName, spParams, "DB_Directory");

            if (result == "0")
                return false;
            else
                return true;
        }

        public bool clearProcessLog(string guidProcess) 
        {
            spParams.Clear();
            spParams.Add(new SqlParameter("@GuidProcess", guidProcess));
            spName = ConfigurationManager.AppSettings["SPCLEARPROCESSLOG"].ToString();
            // Same rule as setLogName: only a returned "0" gives false when clearing the log of
            // guidProcess.
            var result = dataContext.ExecuteStoredProc(spName, spParams, "DB_Directory");

            if (result == "0")
                return false;
            else
                return true;
        }

        #region Additional
        /// <summary>
        /// Gets the action percentage.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>text message</returns>
        public string getActionPercentage(string status) 
        {
            string result = string.Empty;
            // Maps a status keyword to a Spanish progress message. Matching is case-sensitive, so
            // "delete" falls to default, and any status not listed is returned unchanged.
            switch (status)
            {
                case "Delete":
                    result = "Eliminando la base de datos";
                    break;
                case "Create":
                    result = "Creando bases de datos para la empresa";
                    break;
                case "Migrate":
                    result = "Migrando datos de la empresa";
                    break;
                case "Restore":
                    result = "Restaurando bases de datos para la empresa";
                    break;
                case "Backup":
                    result = "Respaldando bases de datos para la empresa";
                    break;
                default:
                    result = status;
                    break;
            }
            return result;
        }

        public void deleteIndexBackup(string guidCompany, string pathIndex)
        {
            // Builds pathIndex\respaldos\guidCompany; D:\idx and abc give D:\idx\respaldos\abc. A
            // folder that does not exist is ignored.
            var folderEmpresa = Path.Combine(Path.Combine(pathIndex, "respaldos"), guidCompany);
            if (Directory.Exists(folderEmpresa))
            {
                // The true flag deletes the folder with all its files and subfolders. An IO or
                // permission failure propagates to the caller.
                Directory.Delete(folderEmpresa, true);
            }
        }
        #endregion


        #region DLL PaqueteriaProcessOr

        public int NewDocument(string XMLFile, string GuidCompany, ContentManager.DocumentType docType)
        {
            int Result;
            // The document type picks the target database through getDBType.
            DatabaseType dBType = getDBType(docType);
            //no se puedo definir el tipo de BD a ajustar
            if (dBType == DatabaseType.UNDEFINED)
                throw new Exception("No se puede definir la base de datos");


            //parametros del SP
            SqlParameter deleteDocumentParam = new SqlParameter("@pDeleteDocument", SqlDbType.Bit);
            // Both flags are set through Value on Bit-typed parameters so a 0 is really sent; the
            // literal-0 overload issue described in getMigratorLog applies here too.
            deleteDocumentParam.Value = 0;
            SqlParameter overwriteParam = new SqlParameter("@pSobreEscribe", SqlDbType.Bit);
            overwriteParam.Value = 0;

            // New and updated documents share the spAddDocumento procedure and differ only in the
            // two flags: 0 and 0 here, 1 and 1 in UpdDocument.
            string spName = ConfigurationManager.AppSettings["spAddDocumento"];
            spParams = new List<IDataParameter>();
            spParams.Add(new SqlParameter("@pXmlFile", XMLFile));
            spParams.Add(deleteDocumentParam);
            spParams.Add(overwriteParam);
            //asignamos el valor de la empresa
            dataContext.GuidEmpresa = GuidCompany;
            // dataContext.GuidEmpresa was switched to GuidCompany just before this call and stays
            // changed for later calls through the same dataContext.
            DataTable dt = dataContext.ExecuteStoredProcWithResults(spName, spParams, dBType);
            // The first cell of the first row is the result when it parses as an int, so "12"
            // gives 12. No rows, or a non-integer cell such as "OK", give -1.
            if (dt.Rows.Count > 0 && int.TryParse(dt.Rows[0][0].ToString(), out Result))
                return Result;
            else
                return -1;
        }
        public void UpdDocument(string XMLFile, string GuidCompany, ContentManager.DocumentType docType)
        {
            DatabaseType dBType = getDBType(docType);
            //no se puedo definir el tipo de BD a ajustar
            if (dBType == DatabaseType.UNDEFINED)
                throw new Exception("No se puede definir la base de datos");


            string spName = ConfigurationManager.AppSettings["spAddDocumento"];
            spParams = new List<IDataParameter>();
            spParams.Add(new SqlParameter("@pXmlFile", XMLFile));
            spParams.Add(new SqlParameter("@pDeleteDocument", 1));
            spParams.Add(new SqlParameter("@pSobreEscribe", 1));

            //asignamos el valor de la empresa
            dataContext.GuidEmpresa = GuidCompany;
            dataContext.ExecuteStoredProc(spName, spParams, dBType);
        }
        private DatabaseType getDBType(ContentManager.DocumentType docType)
        {
            DatabaseType result = DatabaseType.UNDEFINED;
            // XML, PDF, TIF and COMP documents go to the DOCUMENT database; UNDEFINED, TXT and
            // every other value fall to OTHER.
            switch (docType)
            {
                case ContentManager.DocumentType.XML:
                case ContentManager.DocumentType.PDF:
                case ContentManager.DocumentType.TIF:
                case ContentManager.DocumentType.COMP:
                    result = DatabaseType.DOCUMENT;
                    break;

                case ContentManager.DocumentType.UNDEFINED:
                case ContentManager.DocumentType.TXT:
                default:
                    result = DatabaseType.OTHER;
                    break;
            }
            return result;
        }


        /// <summary>
        /// Procesa la consulta del detalle de un log de migración que hay que mostrar en front.
        /// </summary>
        /// <param name="log">Log al que se agrega el detalle de los documentos.</param>
        /// <param name="detail">Tabla que contiene el detalle.</param>
        private void procesDetailMigratorLog(ref OutputMigratorLog log, DataTable detail)
        {
            // Metadata types in this list are parsed as fiscal documents by getDetailDoc. Matching
            // uses the lowercased type, so "CFDI" and "cfdi" both qualify.
            string[] CFDTypes = { "cfdi", "dpiva", "retenciones", "balanza", "acusedpiva", "auxiliarfolios13", "auxiliarfolios", "auxiliarctas", "auxiliarctas13", "polizas13", "polizas"
                    ,"catalogocuentas13","catalogocuentas","balanza","balanza13"};         

            log.detailDocs = new List<DetailDoc>();
            log.detailOthers = new List<DetailOther>();
            string metadataType = string.Empty;

            foreach (DataRow resultDetailRow in detail.Rows)
            {
                // For rows with a document GUID, the file's Metadata type decides which detail
                // builder runs.
                if (resultDetailRow["GuidDocument"].ToString() != "00000000-0000-0000-0000-000000000000")
                {
                    // FileName holds the path of the XML file that Util reads for the type
                    // attribute of the Metadata node.
                    metadataType = Util.getAttribute(resultDetailRow["FileName"].ToString(), "Metadata", "type");
                    
                    if (CFDTypes.Contains(metadataType.ToLower()))
                        log.detailDocs.Add(getDetailDoc(resultDetailRow["FileName"].ToString(), resultDetailRow["ErrorMessage"].ToString(), metadataType));
                    else
                        log.detailOthers.Add(getDetaiOther(resultDetailRow["FileName"].ToString(), resultDetailRow["ErrorMessage"].ToString(), resultDetailRow["GuidDocument"].ToString(), metadataType));
                }
                else
                {
                    // Rows carrying the all-zero GUID are recorded from the row alone, without
                    // opening the file.
                    DetailOther detailOther = new DetailOther();
                    string[] fileSplitForName = resultDetailRow["FileName"].ToString().Split('\\');
                    detailOther.nombreArchivo = fileSplitForName[fileSplitForName.Length - 1];
                    detailOther.descripcionError = resultDetailRow["ErrorMessage"].ToString();
                    detailOther.guidDocumento = "00000000-0000-0000-0000-000000000000";
                    detailOther.tipoArchivo = "XML";
                    // fechaCarga is today's date as yyyy-MM-dd, while getDetaiOther writes
                    // dd/MM/yyyy, so the two kinds of entries carry different date formats.
                    detailOther.fechaCarga = DateTime.Now.ToString("yyyy-MM-dd");
                    log.detailOthers.Add(detailOther);
                    detailOther = null;
                }
            }
        }

        /// <summary>
        /// Consulta el detalle de un documento.
        /// </summary>
        /// <param name="filePath">Ruta del archivo que se desea consultar.</param>
        /// <returns>Detalle del documento: uuid, serie, folio, rfc emisor, rfc receptor y fecha emision.</returns>
        private DetailDoc getDetailDoc(string filePath, string errorDescription, string type)
        {
            DetailDoc result = new DetailDoc();
            Dictionary<string, string> dicResult = new Dictionary<string, string>();
            List<string> attributesNames = new List<string>();
            string parsedString = string.Empty;

            // Each case reads its own nodes and attributes from the file. A missing attribute
            // becomes an empty string, and types without a receiver, serie or UUID get those set
            // to empty. cfd, cfdi and any type not listed take the CFDI path.
            switch (type.ToLower())
            {
                case "cfd":
                case "cfdi":
                default:
                    attributesNames.Add("fecha");
                    attributesNames.Add("serie");
                    attributesNames.Add("folio");
                    dicResult = Util.getNodeAttributes(filePath, "cfdi:Comprobante", attributesNames);
                    if (dicResult.ContainsKey("fecha"))
                    {
                        // Dates must match yyyy-MM-ddTHH:mm:ss exactly and are shown as
                        // dd/MM/yyyy, so 2015-03-07T10:20:30 becomes 07/03/2015. Any other shape,
                        // such as fractional seconds or an offset, makes ParseExact throw
                        // FormatException, which this method does not catch.
                        parsedString = DateTime.ParseExact(dicResult["fecha"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }

                    result.fechaEmision = parsedString;
                    // Reset so the date cannot carry over. With no fecha attribute, fechaEmision
                    // stays empty.
                    parsedString = string.Empty;


                    result.serie = dicResult.ContainsKey("serie") ? dicResult["serie"].ToString() : "";
                    result.folio = dicResult.ContainsKey("folio") ? dicResult["folio"].ToString() : "";

                    attributesNames.Clear();
                    dicResult.Clear();

                    attributesNames.Add("uuid");
                    // The UUID comes from the TimbreFiscalDigital node, apart from the Comprobante
                    // attributes read above.
                    dicResult = Util.getNodeAttributes(filePath, "tfd:TimbreFiscalDigital", attributesNames);
                    result.UUID = dicResult.ContainsKey("uuid") ? dicResult["uuid"].ToString() : "";

                    attributesNames.Clear();
                    dicResult.Clear();

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "cfdi:Emisor", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();
                    dicResult.Clear();

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "cfdi:Receptor", attributesNames);
                    result.rfcReceptor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    
                    break;
                case "dpiva":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("erfc");
                    // For this type, the issuer RFC is the erfc attribute of DD:Emisor and the
                    // date is emisiondate on SelloD:SelloDigital.
                    dicResult = Util.getNodeAttributes(filePath, "DD:Emisor", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("erfc") ? dicResult["erfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    dicResult = Util.getNodeAttributes(filePath, "SelloD:SelloDigital", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "acusedpiva":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("erfc");
                    // Both the issuer RFC and the stamp date come from the same DoctoDigital node,
                    // read in two separate calls.
                    dicResult = Util.getNodeAttributes(filePath, "DoctoDigital", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("erfc") ? dicResult["erfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("fechahorsellod");
                    dicResult = Util.getNodeAttributes(filePath, "DoctoDigital", attributesNames);
                    if (dicResult.ContainsKey("fechahorsellod"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["fechahorsellod"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "auxiliarfolios13":
                case "auxiliarfolios":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "RepAux:RepAuxFol", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    // The accounting types share one pattern: the RFC comes from each type's own
                    // root node and the date from emisiondate on AdditionalAccounting.
                    dicResult = Util.getNodeAttributes(filePath, "AdditionalAccounting", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "auxiliarctas":
                case "auxiliarctas13":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "AuxiliarCtas:AuxiliarCtas", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    dicResult = Util.getNodeAttributes(filePath, "AdditionalAccounting", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "polizas13":
                case "polizas":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "PLZ:Polizas", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    dicResult = Util.getNodeAttributes(filePath, "AdditionalAccounting", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "catalogocuentas13":
                case "catalogocuentas":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "catalogocuentas:Catalogo", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    dicResult = Util.getNodeAttributes(filePath, "AdditionalAccounting", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "balanza":
                case "balanza13":
                    result.UUID = "";
                    result.serie = "";
                    result.folio = "";
                    result.rfcReceptor = "";

                    attributesNames.Add("rfc");
                    dicResult = Util.getNodeAttributes(filePath, "BCE:Balanza", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfc") ? dicResult["rfc"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("emisiondate");
                    dicResult = Util.getNodeAttributes(filePath, "AdditionalAccounting", attributesNames);
                    if (dicResult.ContainsKey("emisiondate"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["emisiondate"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;
                case "retenciones":
                    
                    // Retenciones has no serie; its folio is the folioint attribute of the
                    // Retenciones root.
                    result.serie = "";

                    attributesNames.Add("folioint");
                    dicResult = Util.getNodeAttributes(filePath, "retenciones:Retenciones", attributesNames);
                    result.folio = dicResult.ContainsKey("folioint") ? dicResult["folioint"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("rfcemisor");
                    dicResult = Util.getNodeAttributes(filePath, "retenciones:Emisor", attributesNames);
                    result.rfcEmisor = dicResult.ContainsKey("rfcemisor") ? dicResult["rfcemisor"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("rfcrecep");
                    // The receiver RFC is taken only from the Nacional node.
                    dicResult = Util.getNodeAttributes(filePath, "retenciones:Nacional", attributesNames);
                    result.rfcReceptor = dicResult.ContainsKey("rfcrecep") ? dicResult["rfcrecep"].ToString() : "";

                    attributesNames.Clear();

                    attributesNames.Add("fechatimbrado");
                    attributesNames.Add("uuid");
                    // UUID and stamping date come from one TimbreFiscalDigital read, and the
                    // stamping date is what fechaEmision shows for this type.
                    dicResult = Util.getNodeAttributes(filePath, "tfd:TimbreFiscalDigital", attributesNames);
                    result.UUID = dicResult.ContainsKey("uuid") ? dicResult["uuid"].ToString() : "";
                    if (dicResult.ContainsKey("fechatimbrado"))
                    {
                        parsedString = DateTime.ParseExact(dicResult["fechatimbrado"].ToString(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                    }
                    result.fechaEmision = parsedString;

                    break;

            }
            attributesNames.Clear();
            dicResult.Clear();

            attributesNames.Add("value");
            // After the type-specific fields, every type also gets tipoProceso from
            // MetadataEstatusApp and tipoDocumento from the Metadata type attribute as written in
            // the file, not lowercased.
            dicResult = Util.getNodeAttributes(filePath, "MetadataEstatusApp", attributesNames);
            result.tipoProceso = dicResult.ContainsKey("value") ? dicResult["value"].ToString() : "";

            attributesNames.Clear();
            dicResult.Clear();

            attributesNames.Add("type");
            dicResult = Util.getNodeAttributes(filePath, "Metadata", attributesNames);
            result.tipoDocumento = dicResult.ContainsKey("type") ? dicResult["type"].ToString() : "";




            // The error text comes from the log row, not from the file.
            result.descripcionError = errorDescription;

            return result;
        }

        /// <summary>
        /// Consulta el detalle de un archivo que no es documento fiscal.
        /// </summary>
        /// <param name="filePath">Ruta del archivo que se desea consultar.</param>
        /// <returns>Detalle del archivo: nombre, tipo, descripcion del error, guidDocumento y fecha de carga.</returns>
        private DetailOther getDetaiOther(string filePath, string errorDescription, string guidDocto, string type)
        {
            DetailOther result = new DetailOther();
            Dictionary<string, string> dicResult = new Dictionary<string, string>();
            List<string> attributesNames = new List<string>();
            string parsedString = string.Empty;

            attributesNames.Add("timestamp");
            dicResult = Util.getNodeAttributes(filePath, "Metadata", attributesNames);
            if (dicResult.ContainsKey("timestamp"))
            {
                // Only the first ten characters of timestamp are parsed, so 2016-05-04T08:00:00
                // gives 04/05/2016. A timestamp shorter than ten characters makes Substring throw
                // ArgumentOutOfRangeException.
                parsedString = DateTime.ParseExact(dicResult["timestamp"].Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
            }
            result.fechaCarga = parsedString;

            attributesNames.Clear();
            dicResult.Clear();      

            attributesNames.Add("value");
            dicResult = Util.getNodeAttributes(filePath, "SourceFile", attributesNames);
            // nombreArchivo is the value attribute of SourceFile, not the path passed in.
            result.nombreArchivo = dicResult.ContainsKey("value") ? dicResult["value"].ToString() : "";

            attributesNames.Clear();
            dicResult.Clear();

            attributesNames.Add("type");
            dicResult = Util.getNodeAttributes(filePath, "Document", attributesNames);

            // tipoArchivo is the type attribute of the Document node, empty if the node lacks it.
            result.tipoArchivo = dicResult.ContainsKey("type") ? dicResult["type"].ToString() : "";

            attributesNames.Clear();
            dicResult.Clear();

            // The GUID and error text are copied unchanged from the log row.
            result.guidDocumento = guidDocto;
            result.descripcionError = errorDescription;

            return result;
        }
        #endregion
    }

}//namespace
