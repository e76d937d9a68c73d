/*
 * Serves per-company storage operations as JSON over WCF web endpoints: migration summaries, the
 * running exclusive process, database state and maintenance, duplicate-document lists, common
 * database installation and bulk re-insertion of XML-backed documents. Most handlers validate the
 * company GUID, point the shared _connRepo at that company, query a repository, serialize an
 * anonymous object with Newtonsoft and return it as a UTF-8 MemoryStream after setting content
 * type and length on the current WebOperationContext response. A StorageException becomes a 400
 * carrying its details and any other exception becomes a 500. InsertContent walks the company's
 * docs folder in parallel, reading each file's Metadata attributes through getNodeAttributes and
 * its document body through getDocument before writing it with ContentManager.
 */
namespace AllaZa
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.ServiceModel.Web;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    using DSLCommon;
    using DSLCommon.ErrorHandling;
    using DSLCommon.semaphore;
    using DSLCommon.semaphore.Entities;


    using SaciLog;
    using SaciReferences.ConfigurationServices;
    using AllaZa.Repository;
    using AllaZa.Repository.Entities;
    using AllaZa.CommonDC.ErrorHandling;
    using IStorageRestService;

    using System.Linq;
    using System.Xml;
    using System.Collections;



    public partial class Storage : IWebApiConfig
    {
        /// <summary>
        /// Obtiene el resumen de la migracion
        /// </summary>
        /// <param name="guidempresa"></param>
        /// <param name="guidprocess"></param>
        /// <returns></returns>
        public Stream GetMigrationSummary(string guidempresa, string guidprocess)
        {
            // Holds the JSON text of the reply; the success path and both catch branches each
            // serialize into it and stream it back.
            string respuesta = string.Empty;

            Logger.Write(new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Incia el servicio " +
                 "para obtener el resumen de migracion"), "Trace", 2, 1, TraceEventType.Start, "Storage", null));

            try
            {

                // Both identifiers are checked before the connection string is set up, so
                // validation runs before any database work in this method.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                ErrorHandlerService<Storage>.validGuid(guidprocess, MethodBase.GetCurrentMethod().Name, this);

                // Points the shared connection repository at this company; it runs before the
                // MigrateRepository is built and queried.
                _connRepo.initConnStrCompany(guidempresa);

                MigrateRepository migrateTable = new MigrateRepository(guidempresa);

                Logger.Write(new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Recuperando el resumen de migracion"),
                    "Trace", 3, 1, TraceEventType.Information, "Storage", null));

                // Only the first row of this table is read below; its columns are looked up by
                // name.
                System.Data.DataTable results = migrateTable.getMigrateSummary(guidprocess, guidempresa);

                // The check is on columns, not rows: a table that has the expected columns but no
                // rows would throw at Rows[0] and end in the generic 500 branch.
                if (results.Columns.Count > 0)
                {
                    // A missing column yields an empty string instead of an error, and values keep
                    // the database text form, so a count of 120 is sent as the JSON string "120".
                    string totalDocs = results.Columns.Contains("Todos") ? results.Rows[0]["Todos"].ToString() : string.Empty;
                    string totalError = results.Columns.Contains("Errores") ? results.Rows[0]["Errores"].ToString() : string.Empty;
                    string totalGood = results.Columns.Contains("Buenos") ? results.Rows[0]["Buenos"].ToString() : string.Empty;

                    respuesta = JsonConvert.SerializeObject(new
                    {
                        totalDocs = totalDocs,
                        totalGood = totalGood,
                        totalError = totalError
                    });
                } else
                {
                    // With no columns at all the three totals are numeric zeros, so clients see 0
                    // here but string values such as "120" in the branch above.
                    respuesta = JsonConvert.SerializeObject(new
                    {
                        totalDocs = 0,
                        totalGood = 0,
                        totalError = 0
                    });
                }

                Logger.Write(new LogEntry(string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Termina el servicio " +
               "para obtener el resumen de migracion"), "Trace", 2, 1, TraceEventType.Stop, "Storage", null));

                // Headers are set before the body stream is returned; the length is the UTF-8 byte
                // count, which differs from the character count when accents are present (ó takes
                // two bytes).
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (StorageException stex)
            {
                // Storage errors are logged as critical before the reply is built.
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message,
                                "Trace", 0, 1, TraceEventType.Critical, "Storage", null));

                // The exception's own details object becomes the response body, so the client gets
                // the structured error rather than just the message.
                respuesta = JsonConvert.SerializeObject(stex.details);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {

                // Any other failure is turned into the standard error payload by defaultException
                // and reported with status 500.
                respuesta = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
        }

        /// <summary>
        /// Consulta el proceso exclusivo en ejecución para la empresa
        /// </summary>
        /// <param name="guidempresa"></param>
        /// <returns></returns>
        public Stream GetExclusiveProcess(string guidempresa)
        {
            // Stays empty until the exclusive-process lookup succeeds; the success path serializes
            // after the try block.
            string respuesta = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                this._connRepo.initConnStrCompany(guidempresa);

                // The company GUID is lowercased before lookup, so callers may pass it in any
                // letter case.
                ExclusiveProcessEntity exclusiveprocessEntity = ProviderDictionary.getExclusiveProcess(guidempresa.ToLower());

                // No running exclusive process is not treated as an error: the reply is 204 with a
                // status description and a null stream, so there is no body.
                if (exclusiveprocessEntity == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name,
                                "No se encontraron procesos exclusivos en ejecución", this);
                    return null;
                }

                // Copies the four fields of the found entity into the reply object.
                respuesta = JsonConvert.SerializeObject(new
                {
                    guidProcess = exclusiveprocessEntity != null ? exclusiveprocessEntity.guidProcess : string.Empty,
                    processId = exclusiveprocessEntity != null ? exclusiveprocessEntity.processId : string.Empty,
                    process = exclusiveprocessEntity != null ? exclusiveprocessEntity.process : string.Empty,
                    description = exclusiveprocessEntity != null ? exclusiveprocessEntity.description : string.Empty
                });
            }
            catch (StorageException stex)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message,
                                "Trace", 0, 1, TraceEventType.Critical, "Storage", null));

                respuesta = JsonConvert.SerializeObject(stex.details);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {

                respuesta = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }

            // Reached only when the try block completed; both catch branches have already returned
            // their own streams.
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

            return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
        }

        /// <summary>
        /// Consulta el estado actula de la base de datos
        /// </summary>
        /// <param name="guidempresa"></param>
        /// <returns></returns>
        public Stream GetCompanyStorageState(string guidempresa)
        {
            // Start and stop trace entries bracket the work, but the stop entry is written only on
            // the success path because the catch branches return early.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name,
                "Inicia el proceso para consultar el estado de la base de datos", this);

            string respuesta = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                _connRepo.initConnStrCompany(guidempresa);

                TunningRepository repository = new TunningRepository(guidempresa);

                // The state code is taken from the Result column of the first row; a missing
                // column gives an empty code, which is still passed to the two description lookups
                // below.
                System.Data.DataTable result = repository.GetCompanyStorageState();
                string estado = (result.Columns.Contains("Result")) ? result.Rows[0]["Result"].ToString() : string.Empty;

                // The same state code feeds both repository helpers, one for its description and
                // one for the recommendations text.
                respuesta = JsonConvert.SerializeObject(new
                {
                    estado = estado,
                    description = repository.getStorageState(estado),
                    recomendations = repository.getStorageStateDescription(estado)
                });
            }
            catch (StorageException stex)
            {
                // Storage errors are logged as critical, then answered with 400 and the exception
                // details.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, stex.Message, this);

                respuesta = JsonConvert.SerializeObject(stex.details);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {
                respuesta = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }

            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name,
                "Termina el proceso para consultar el estado de la base de datos", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

            return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
        }

        /// <summary>
        /// realiza el mantenimiento a la base de datos
        /// </summary>
        /// <param name="guidempresa"></param>
        /// <returns></returns>
        public Stream ApplyTunningActions(string guidempresa)
        {
            // Runs maintenance on the company's database; the reply wraps whatever text
            // ApplyTunningActions returns.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name,
                "Inicia el proceso de mantenimiento de la base de datos", this);

            string respuesta = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                // The connection repository must be set to this company before the
                // TunningRepository performs its actions.
                _connRepo.initConnStrCompany(guidempresa);

                TunningRepository repository = new TunningRepository(guidempresa);
                // The message field carries the repository's result and model is always the fixed
                // label "Tunning".
                respuesta = JsonConvert.SerializeObject(new
                {
                    message = repository.ApplyTunningActions(),
                    model = "Tunning"
                });
            }
            catch (StorageException stex)
            {
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, stex.Message, this);

                respuesta = JsonConvert.SerializeObject(stex.details);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {
                respuesta = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }

            // Logged only on success; the catch branches return before this line.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name,
                "Termina el proceso de mantenimiento de la base de datos", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

            return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
        }

        /// <summary>
        /// Recupera el archivo JSON con los documentos duplicados
        /// </summary>
        /// <param name="guidempresa"></param>
        /// <returns></returns>
        public Stream GetLostReferences(string guidempresa, string tipo)
        {
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name,
                "Inicia el proceso para recuperar los documentos duplicados", this);


            string respuesta = string.Empty;

            try
            {
                // Both the company GUID and the process type are checked before any database or
                // file access.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                ProcessType tipoProceso;
                // Converts the tipo text into a ProcessType through the out parameter; an
                // unrecognized value is handled by invalidEnum.
                ErrorHandlerService<Storage>.invalidEnum(tipo, MethodBase.GetCurrentMethod().Name, this, out tipoProceso);

                _connRepo.initConnStrCompany(guidempresa);

                // The index location from configuration is the root folder the repository uses to
                // find the duplicate data.
                string fullIndexPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

                ReferenceRepository repository = new ReferenceRepository(guidempresa);
                List<OutputDuplicateEntity> jsonDuplicados = repository.getJsonDuplicate(tipoProceso, fullIndexPath);

                // A null or empty list is answered with 204, a status description and no body, the
                // same way as GetExclusiveProcess.
                if (jsonDuplicados == null || jsonDuplicados.Count == 0)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name,
                                "No se encontraron registro de documentos duplicados", this);
                    return null;
                }

                // The whole list of duplicate entries is serialized as one JSON array.
                respuesta = JsonConvert.SerializeObject(jsonDuplicados);
            }
            catch (StorageException stex)
            {
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, stex.Message, this);

                respuesta = JsonConvert.SerializeObject(stex.details);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {
                respuesta = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }

            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name,
                "Termina el proceso para recuperar los documentos duplicados", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

            return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
        }

        /// <summary>
        /// Crea la base de datos del y las tablas necesarias para el almacenamiento
        /// </summary>
        /// <returns>True o False según corresponda</returns>
        public Stream InstallCommonDB()
        {
            string message = string.Empty;
            string respuesta = string.Empty;

            try
            {
                // Needs no company GUID and does not initialize the company connection; the
                // migrator works on the common database.
                Migrador.Migrador migrador = new Migrador.Migrador();
                Boolean status = migrador.installCommonDB();

                // A false status is still returned with HTTP 200; the caller must read code, which
                // is false, and the message.
                message = (status) ? "Creación completa" : "Error al crear";

                respuesta = JsonConvert.SerializeObject(new { code = status, message = message });

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, the error payload is built by hand here as a
                // StorageExceptionMsg with an internal-error code, then logged and returned with
                // 500.
                message = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                StorageExceptionMsg warnning = new StorageExceptionMsg();
                warnning.code = ADDERRORCODE.INTERNAL_ERROR;
                warnning.message = message;
                warnning.cause = "Ocurrio un error durante el proceso";
                warnning.clientMessage = "Error al realizar el proceso";
                warnning.type = StorageErrors.getDescription(AddErrorType.SYSTEM);
                warnning.category = StorageErrors.getDescription(AddErrorCategory.DATA_BASE);

                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message,
                                    "Trace", 0, 1, TraceEventType.Critical, "Storage", null));

                respuesta = JsonConvert.SerializeObject(warnning);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }  
        }

        /// <summary>
        /// Inserta los contenidos restaurados de los XML por empresa
        /// </summary>
        /// <param name="guidempresa">Guid de la empresa</param>
        /// <returns>Resumen con el número de contenidos insertados correctamente y las fechas de inicio y fin</returns>
        public Stream InsertContent(string guidempresa)
        {
            string message = string.Empty;
            string respuesta = string.Empty;

            try
            {
                //Insertar en la base de datros los documetos guardados
                IEnumerable<string> files = Directory.EnumerateFiles(Path.Combine(_config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath"), guidempresa, "docs"), "*.XML", SearchOption.AllDirectories);

                // attrs lists the Metadata attributes read from each file; attrsDoc lists the
                // attribute read from the document element.
                List<string> attrs = new List<string>();
                List<string> attrsDoc = new List<string>();
                // One content manager instance is shared by every parallel iteration below.
                ContentManager.IContentManager contentManger = new ContentManager.ContentManager();

                attrs.Add("GuidDocument");
                attrs.Add("Type");
                attrs.Add("TimeStamp");

                attrsDoc.Add("Type");

                // Local start time of the batch, reported as startDate in the summary.
                DateTime date = DateTime.Now;
                string createDate = date.ToString("yyyy-MM-dd HH:mm:ss");

                // Keyed by a fresh GUID per written file rather than by document id, so two files
                // with the same document id do not collide; it is locked on every Add because
                // Dictionary is not thread-safe.
                Dictionary<string, bool> insertResults = new Dictionary<string, bool>();
                //Metodo en paralelo para insertar
                Parallel.ForEach(files, item =>
                {
                    
                    // Each iteration owns its own stream and releases it in the finally block,
                    // whatever the outcome.
                    MemoryStream stream = null; //Flujo de bytes de memoria
                    // Replaced by the out parameter of getDocument, so its initial empty value is
                    // only what remains if reading fails before that call.
                    Dictionary<string, object> documentAttrs = new Dictionary<string, object>(); //Diccionario de las propiedades de Document, para tipo

                    try
                    {
                        // Reads the requested attributes from the first Metadata element of the
                        // file; a file without one yields an empty dictionary.
                        Dictionary<string, string> metadataAttrs = getNodeAttributes(item, "Metadata", attrs); //Leer las propiedades de metadata
                        // FirstOrDefault gives null when the attribute is absent, and that null
                        // skips the file at the check below.
                        string pContentType = metadataAttrs.Where(x => x.Key.Equals("Type")).Select(j => j.Value).FirstOrDefault();
                        // The document id later names the stored content and is passed to the
                        // write call.
                        string pDocId= metadataAttrs.Where(x => x.Key.Equals("GuidDocument")).Select(j => j.Value).FirstOrDefault();

                        // Files whose Metadata has no Type attribute are skipped silently: nothing
                        // is written, logged or counted.
                        if (pContentType != null)
                        {
                            //Obtener el tipo de contenido a partir de el string previo
                            Regex rx = new Regex("([a-zA-Z]*)");
                            // The pattern matches the run of letters at the start of the string,
                            // so an input such as "abc-1" yields "abc", and an input starting with
                            // a non-letter yields an empty match.
                            Match match = rx.Match(pContentType);
                            // Enum.Parse is case-sensitive by default, hence the ToUpper; "abc" is
                            // parsed as ABC, and an empty or unknown name throws, which is logged
                            // by the catch below and skips only this file.
                            ContentManager.DocumentType tipo = (ContentManager.DocumentType)Enum.Parse(typeof(ContentManager.DocumentType), match.Value.Trim().ToUpper());

                            //Obtener la fecha actual Y UTC.
                            string sendDateCreate = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");

                            //Obtener el nodo que tiene el documento completo
                            string content = getDocument(item, "Document", attrsDoc, out documentAttrs);

                            //Obtener el content type del documento para construir el nombre
                            string pContentTypeDoc = documentAttrs.Where(x => x.Key.Equals("Type")).Select(j => (string)j.Value).FirstOrDefault();

                            //Crear el UID unico de cada contenido que se inserte.
                            Guid uid = Guid.NewGuid();

                            //Crea el memory stream del contenido
                            stream = new MemoryStream(Encoding.UTF8.GetBytes(content));

                            //Crear el nombre del archivo "UID.extencion" para escribir el contenido en la base de datos.
                            string pContentName = String.Format("{0}.{1}", pDocId.ToString(), pContentTypeDoc.ToLower());

                            //Insertar el contenido en el source en turno.
                            bool insertStatus = contentManger.writeContentDoc(guidempresa, pDocId, pContentName, stream, match.Value.Trim(), sendDateCreate);

                            //Resultado de la insercion
                            lock (insertResults)
                            {
                                // Records one entry per attempted write, holding true or false as
                                // returned by writeContentDoc.
                                insertResults.Add(uid.ToString(), insertStatus);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one file is logged and swallowed so the remaining files
                        // keep processing; that file adds no entry to insertResults.
                        LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                    }
                    finally
                    {
                        // The stream is null when the file was skipped or failed before the stream
                        // was created.
                        if (stream != null)
                        {
                            stream.Dispose();
                        }
                    }
                });

                // Parallel.ForEach returns only after every file has been handled, so this time
                // marks the end of the whole batch.
                DateTime dateTwo = DateTime.Now;
                string finalDate = dateTwo.ToString("yyyy-MM-dd HH:mm:ss");


                // Counts only successful writes; for example 10 files where 2 lack a Type, 1
                // throws and 1 write returns false gives 6.
                int good = insertResults.Where(x => x.Value).Select(j => j.Value).Count();

                // The summary reports only the successful count and the two local timestamps, not
                // the failures.
                respuesta = JsonConvert.SerializeObject(new {
                                                      goodInserts = good,
                                                      startDate = createDate,
                                                      finishDate = finalDate
                                                             });

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
            catch (Exception ex)
            {
                // Reached by errors outside the per-file handler, such as reading the
                // configuration or enumerating the docs folder.
                message = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                StorageExceptionMsg warnning = new StorageExceptionMsg();
                warnning.code = ADDERRORCODE.INTERNAL_ERROR;
                warnning.message = message;
                warnning.cause = "Ocurrio un error durante el proceso";
                warnning.clientMessage = "Error al realizar el proceso";
                warnning.type = StorageErrors.getDescription(AddErrorType.SYSTEM);
                warnning.category = StorageErrors.getDescription(AddErrorCategory.DATA_BASE);

                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message,
                                    "Trace", 0, 1, TraceEventType.Critical, "Storage", null));

                respuesta = JsonConvert.SerializeObject(warnning);

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(respuesta);

                return new MemoryStream(Encoding.UTF8.GetBytes(respuesta));
            }
        }

        /// <summary>
        /// Streams the file with XmlReader, stops at the first start element named node and
        /// collects the listed attributes that it carries. It returns an empty dictionary when the
        /// element is not found, and on any exception it logs and returns what it had gathered,
        /// possibly a partial set.
        /// </summary>
        private Dictionary<string, string> getNodeAttributes(string sourceFile, string node, List<string> attrs)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            try
            {
                // The using block disposes the reader on every return path, including the early
                // return inside the loop.
                using (XmlReader xml = XmlReader.Create(sourceFile))
                {
                    while (xml.Read())
                    {
                        if (xml.IsStartElement() && xml.Name.Equals(node))
                        {
                            // An empty attrs list still stops at the first matching element but
                            // returns an empty dictionary.
                            if (attrs.Count > 0)
                            {
                                foreach (string attr in attrs)
                                {
                                    // The indexer returns null when the element lacks that
                                    // attribute, so absent attributes are left out rather than
                                    // stored as null.
                                    string value = xml[attr];
                                    if (value != null)
                                    {
                                        // A name listed twice in attrs would make Add throw, which
                                        // the catch turns into a logged partial result.
                                        results.Add(attr, value);
                                    }
                                }
                            }
                            // Only the first matching element is used; later elements with the
                            // same name are never read.
                            return results;
                        }
                    }
                    return results;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message,
                                    "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                return results;
            }
        }

        /// <summary>
        /// Works like getNodeAttributes but returns the value of the node that follows the matched
        /// start element, and lets exceptions reach the caller. For &lt;Node&gt;text&lt;/Node&gt;
        /// it returns "text"; when the next node is an element its Value is an empty string; null
        /// means no matching element was found.
        /// </summary>
        private string getNode(string sourceFile, string node, List<string> attrs, out Dictionary<string, object> results)
        {
            results = new Dictionary<string, object>();

            using (XmlReader xml = XmlReader.Create(sourceFile))
            {
                while (xml.Read())
                {
                    if (xml.IsStartElement() && xml.Name.Equals(node))
                    {
                        if (attrs.Count > 0)
                        {
                            foreach (string attr in attrs)
                            {
                                string value = xml[attr];
                                if (value != null)
                                {
                                    results.Add(attr, value);
                                }
                            }
                        }

                        xml.Read(); // para que se posicione sobre el valor del nodo
                        return xml.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Finds the first start element named node, then moves to the next following element named
        /// Document and returns that element's inner XML with its listed attributes.
        /// ReadToFollowing reads forward before matching, so when node is itself "Document" the
        /// attributes and content come from a later Document element, such as one nested inside the
        /// first.
        /// </summary>
        private string getDocument(string sourceFile, string node, List<string> attrs, out Dictionary<string, object> results)
        {
            results = new Dictionary<string, object>();

            using (XmlReader xml = XmlReader.Create(sourceFile))
            {
                while (xml.Read())
                {
                    if (xml.IsStartElement() && xml.Name.Equals(node))
                    {

                        // When no further Document element exists the reader ends at end of file,
                        // no attributes are found and ReadInnerXml returns an empty string;
                        // InsertContent then has no Type value for the content name and that file
                        // fails and is logged.
                        xml.ReadToFollowing("Document");

                        if (attrs.Count > 0)
                        {
                            foreach (string attr in attrs)
                            {
                                // The attributes are read from the element ReadToFollowing landed
                                // on, not from the first matched element.
                                string value = xml[attr];
                                if (value != null)
                                {
                                    results.Add(attr, value);
                                }
                            }
                        }
                        // Inner XML keeps the child markup as text, so the stored content is the
                        // serialized body of the element without its own tags.
                        return xml.ReadInnerXml();
                    }
                }
                // Returned only when the file has no start element named node; the out dictionary
                // is then empty.
                return null;
            }
        }

    }
}
