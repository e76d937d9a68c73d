/*
 * Serves document searches and file downloads for a given company. GetDocuments, GetDatas and
 * GetDatasAssociated follow the same path: validate the inputs, initialise the company connection,
 * turn the column list and criteria into a query with QueryParse, and fetch one page from
 * DocumentRepository. Each returned row then becomes a dynamic object that holds only the
 * requested columns known to DictionaryMapContext, and the page is serialized as JSON with the
 * fields cant and docs. GetDocumentsFiles resolves the stored type of each requested document
 * GUID, asks the content manager for the files and streams them back as one multipart/mixed body.
 * In all four methods an empty result gives 204 with a null stream, a StorageException gives 400
 * with its details, and any other exception gives 500.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel.Web;
using System.Text;
using System.Reflection;
using System.Xml.XPath;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json;


using ContentManager;
using DigitalStorage.SQL.QM;


using AllaZa.CommonDC;
using AllaZa.CommonDC.ErrorHandling;
using System.Data;
using System.Text;
using DSLCommon.Parameters;
using DSLCommon.SQLStorage;
using AllaZa.SQLQM;
using DSLCommon.ErrorHandling;
using AllaZa.Parameters;
using AllaZa.Repository;
using AllaZa.Repository.Parameters;
using ContentManager.Entities;
using Newtonsoft.Json.Linq;

namespace AllaZa
{
    public partial class Storage : IStorageRestService.IWebApiConfig
    {
        /// <summary>
        /// Servicio para obtener un listado de documentos
        /// </summary>
        /// <param name="guidempresa">Guid que identifica la empresa a buscar</param>
        /// <param name="columnas">Listado de columnas a devolver</param>
        /// <param name="queryset">Listado de criterios de busqueda</param>
        /// <param name="pag">Pagina a recuperar</param>
        /// <param name="rpp">Cantidad de resultados a mostrar</param>
        /// <param name="tipodoc">Indica el tipo de documento que se desea buscar</param>
        /// <returns>JSON con la lista de documentos para la pagina seleccionada</returns>
        public Stream GetDocuments(String guidempresa, String columnas, String queryset, String pag, String rpp, String tipodoc)
        {
            // The start entry is written before any validation, so failed calls are logged too.
            // The matching stop entry is written only on the success path at the end of the
            // method.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para obtener un documentos", this);

            // Stays empty until the success path serializes the page into it. The catch blocks
            // overwrite it with the error JSON.
            String result = String.Empty;
            // Filled through the out parameters of invalidInt below. These converted numbers, not
            // the raw strings, are passed to the repository.
            int intPag = 0;
            int intRpp = 0;
            
            try
            {
                // The checks run in order: company GUID, column list, page, rows per page, then
                // document type. Any exception they raise lands in the catch blocks below: a
                // StorageException becomes a 400 response and anything else a 500.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                ErrorHandlerService<Storage>.invalidString(columnas, MethodBase.GetCurrentMethod().Name, this);

                // pag and rpp arrive as text, so invalidInt both checks them and returns the
                // parsed number.
                ErrorHandlerService<Storage>.invalidInt(pag, MethodBase.GetCurrentMethod().Name, this, out intPag);

                ErrorHandlerService<Storage>.invalidInt(rpp, MethodBase.GetCurrentMethod().Name, this, out intRpp);

                SQLQM.DatabaseType dbDocType;
                // Converts the tipodoc text into SQLQM.DatabaseType. The repository call uses this
                // value to pick which kind of document store to query.
                ErrorHandlerService<Storage>.invalidEnum< SQLQM.DatabaseType>(tipodoc, MethodBase.GetCurrentMethod().Name, this, out dbDocType);

                // Called before the repository is created and used, so that the repository's
                // queries run against this company's connection.
                _connRepo.initConnStrCompany(guidempresa);

                DataTable listDocs = new DataTable();
                List<object> vResponse = new List<object>();

                DocumentRepository docRepository = new DocumentRepository(guidempresa);

                // QueryParse receives both the column list and the criteria string. The text that
                // initParse returns is the query handed to the repository.
                QueryParse queryParse = new QueryParse(columnas, queryset);
                string parseQuery = queryParse.initParse();
                // Split on commas without trimming, so each entry must match exactly, spaces
                // included, the names checked in the loop below.
                string[] Columns = columnas.Split(',');
                // Receives, through an out parameter, the count that the repository reports. That
                // count is returned as cant, separately from the rows of the current page.
                int cantResult = 0;

                // Returns only the rows for page intPag with intRpp rows per page, plus the count
                // in cantResult.
                listDocs = docRepository.GetDocuments(parseQuery, dbDocType, intPag, intRpp, out cantResult);

                //Recorro la DataTable generada y armo los objetos dinamicos
                foreach (DataRow row in listDocs.Rows)
                {
                    //Creo el objeto dinamico
                    dynamic dataDoc = new ExpandoObject();

                    // Walks the requested columns in request order, so the keys of each output
                    // object follow the order the caller gave.
                    foreach (string col in Columns)
                    {
                        // A column is kept only if the dictionary map knows it and the result
                        // table has it; any other requested name is dropped without an error.
                        // DataTable column lookup ignores case here, so "NOMBRE" matches a column
                        // named "Nombre".
                        if (DictionaryMapContext.Instance.GetDictionaryElement(col) != null && listDocs.Columns.Contains(col))
                        {
                            // A database null becomes an empty string, so the JSON shows "" rather
                            // than null. The key is lower-cased: "Nombre" is emitted as "nombre".
                            // A column requested twice writes the same key twice, and the second
                            // value wins.
                            object valueC = !row.IsNull(col) ? row[col] : "";
                            (dataDoc as IDictionary<string, object>)[col.ToLower()] = valueC;
                        }
                    }

                    // A row with no kept columns is skipped. If none of the requested columns pass
                    // the check, every row is skipped and the call answers 204 even though rows
                    // were found.
                    if ((dataDoc as IDictionary<string, object>).Count > 0) vResponse.Add(dataDoc);
                }

                if (vResponse.Count > 0) {
                    // For example, a total of 57 with two rows on the page produces
                    // {"cant":57,"docs":[{...},{...}]}. Here cant reports the repository's count,
                    // not the length of docs.
                    result = JsonConvert.SerializeObject(new { cant = cantResult, docs = vResponse });
                }
                else
                {
                    // Answers 204 with a reason phrase and no body. Returning here skips the stop
                    // log entry and the content headers set at the end of the method.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }
            }
            catch (StorageException ex)
            {
                // The exception's details object becomes the JSON body. ContentLength is the UTF-8
                // byte count, which matches the bytes written to the stream below.
                result = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception exGral)
            {
                // Only the exception message is passed to defaultException, which builds the error
                // object that is serialized here.
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, exGral.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }

            // Reached only when result holds the page JSON.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para obtener un documentos", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            // The length counts UTF-8 bytes, not characters: "ñ" counts as 2 bytes, so a
            // 10-character string with one "ñ" gives 11.
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Servicio para obtener información de un documento (MetaData)
        /// </summary>
        /// <param name="guidempresa">Guid que identifica la empresa a buscar</param>
        /// <param name="inputData">Lista de parametros que corresponde a InputDataDocuments</param>
        /// <returns>JSON con el MetaData de los documentos</returns>
        public Stream GetDatas(String guidempresa, InputDataDocuments inputData)
        {
            // Holds the page JSON on success and is replaced by the error JSON in the catch
            // blocks.
            String result = String.Empty;

            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para obtener la metadata del documento", this);

            try
            {
                // Here only the company GUID and the document type go through ErrorHandlerService.
                // The columns, criteria, page and rows per page are taken from inputData as they
                // arrive.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                SQLQM.DatabaseType dbDocType;
                // The document type comes from the request body rather than from a separate
                // argument.
                ErrorHandlerService<Storage>.invalidEnum<SQLQM.DatabaseType>(inputData.tipodoc, MethodBase.GetCurrentMethod().Name, this, out dbDocType);

                // Called before the repository is created, as in GetDocuments.
                _connRepo.initConnStrCompany(guidempresa);

                DataTable listDocs = new DataTable();
                List<object> vResponse = new List<object>();

                DocumentRepository docRepository = new DocumentRepository(guidempresa);

                // The same parse step as GetDocuments, using the columns and criteria carried in
                // inputData.
                QueryParse queryParse = new QueryParse(inputData.columnas, inputData.queryset);
                string parseQuery = queryParse.initParse();
                string[] Columns = inputData.columnas.Split(',');
                int cantResult = 0;

                // The page number and page size in inputData are already numbers, so they go
                // straight to the repository without a conversion step.
                listDocs = docRepository.GetDocuments(parseQuery, dbDocType, inputData.pag, inputData.rpp, out cantResult);

                //Recorro la DataTable generada y armo los objetos dinamicos
                foreach (DataRow row in listDocs.Rows)
                {
                    //Creo el objeto dinamico
                    dynamic dataDoc = new ExpandoObject();

                    // Uses the same projection as GetDocuments: the column must be both mapped and
                    // present in the table, and the key is lower-cased.
                    foreach (string col in Columns)
                    {
                        if (DictionaryMapContext.Instance.GetDictionaryElement(col) != null && listDocs.Columns.Contains(col))
                        {
                            object valueC = !row.IsNull(col) ? row[col] : "";
                            (dataDoc as IDictionary<string, object>)[col.ToLower()] = valueC;
                        }
                    }

                    // A row left without any columns is not added, so a request whose columns are
                    // all unknown ends in 204.
                    if ((dataDoc as IDictionary<string, object>).Count > 0) vResponse.Add(dataDoc);
                }

                if (vResponse.Count > 0)
                {
                    // Same response shape as GetDocuments: the repository count plus the projected
                    // rows.
                    result = JsonConvert.SerializeObject(new { cant = cantResult, docs = vResponse });
                }
                else
                {
                    // A null stream with 204; the stop log and the content headers at the end are
                    // skipped.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }
            }
            catch (StorageException ex)
            {
                // Logs the message at critical level before building the 400 response from the
                // exception details.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                result = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception exGral)
            {
                // Any exception other than StorageException, including errors raised while reading
                // inputData, ends here as a 500 built by defaultException.
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, exGral.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }

            // Logged only when a non-empty page is returned.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para obtener la metadata", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Servicio para Obtener la información asociada del documento 
        /// </summary>
        /// <param name="guidempresa">Guid que identifica la empresa a buscar</param>
        /// <param name="data">Lista de parametros que corresponde a InputDataAssociated</param>
        /// <returns>Los documentos asociados al parametro en formato JSON</returns>
        public Stream GetDatasAssociated(String guidempresa, InputDataAssociated data)
        {
            // Stays empty until the success path or a catch block assigns JSON to it.
            String result = String.Empty;
            int intPag = 0;
            int intRpp = 0;

            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para obtener metadata", this);

            try
            {
                // Validates the company GUID first, then the associated document GUID, the column
                // list and the page numbers.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                // guidAssociated must pass the document GUID check. It is later passed to the
                // repository overload that takes the associated GUID.
                ErrorHandlerService<Storage>.validGuidDocument(data.guidAssociated, MethodBase.GetCurrentMethod().Name, this);

                ErrorHandlerService<Storage>.invalidString(data.columnas, MethodBase.GetCurrentMethod().Name, this);

                // pag and rpp are numbers in data; converting them to text lets invalidInt apply
                // the same check and parsing as GetDocuments.
                ErrorHandlerService<Storage>.invalidInt(data.pag.ToString(), MethodBase.GetCurrentMethod().Name, this, out intPag);

                ErrorHandlerService<Storage>.invalidInt(data.rpp.ToString(), MethodBase.GetCurrentMethod().Name, this, out intRpp);

                SQLQM.DatabaseType dbDocType;
                // The document type text from the body becomes the DatabaseType used by the query.
                ErrorHandlerService<Storage>.invalidEnum<SQLQM.DatabaseType>(data.tipodoc, MethodBase.GetCurrentMethod().Name, this, out dbDocType);

                // Initialises the company connection before the repository is created.
                _connRepo.initConnStrCompany(guidempresa);

                DataTable listDocs = new DataTable();
                List<object> vResponse = new List<object>();

                DocumentRepository docRepository = new DocumentRepository(guidempresa);

                // Builds the query from the columns and criteria in data, as the other search
                // methods do.
                QueryParse queryParse = new QueryParse(data.columnas, data.queryset);
                string parseQuery = queryParse.initParse();
                string[] Columns = data.columnas.Split(',');
                int cantResult = 0;

                // Unlike the other two searches, this call also passes guidAssociated to the
                // repository, between the document type and the page arguments.
                listDocs = docRepository.GetDocuments(parseQuery, dbDocType, data.guidAssociated, intPag, intRpp, out cantResult);

                //Recorro la DataTable generada y armo los objetos dinamicos
                foreach (DataRow row in listDocs.Rows)
                {
                    //Creo el objeto dinamico
                    dynamic dataDoc = new ExpandoObject();

                    foreach (string col in Columns)
                    {
                        // Keeps a column only if the dictionary map knows it and the result table
                        // contains it; values are stored under lower-cased keys.
                        if (DictionaryMapContext.Instance.GetDictionaryElement(col) != null && listDocs.Columns.Contains(col))
                        {
                            object valueC = !row.IsNull(col) ? row[col] : "";
                            (dataDoc as IDictionary<string, object>)[col.ToLower()] = valueC;
                        }
                    }

                    // A row with no surviving columns is dropped from the response.
                    if ((dataDoc as IDictionary<string, object>).Count > 0) vResponse.Add(dataDoc);
                }

                if (vResponse.Count > 0)
                {
                    // Serializes the repository count and the projected rows together.
                    result = JsonConvert.SerializeObject(new { cant = cantResult, docs = vResponse });
                }
                else
                {
                    // Sends 204 with a reason phrase and no body when no row survived the
                    // projection.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }
            }
            catch (StorageException ex)
            {
                // Both catch blocks in this method log the message at critical level before
                // replying.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                result = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));

            }
            catch (Exception ex)
            {
                // Builds a 500 from defaultException using only the exception message.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }

            // Written only after a page with at least one object has been serialized.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para obtener metadata", this);

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }
        
        /// <summary>
        /// Este servicio puede utilizarse para obtener un documento de cualquier tipo: Documentos, Histórico, Temporales, Partes
        /// </summary>
        /// <param name="guidempresa">GUID de la empresa</param>
        /// <param name="query">Query que tiene la lista de documentos a obtener</param>
        /// <returns>lista de archivos contenidos en el query recibido como parámetro: multipart/mixed</returns>
        public async Task<Stream> GetDocumentsFiles(String guidempresa, String query)
        {
            // Logs the start before the company GUID is checked.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para obtener un listado de documentos", this);

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                // Initialises the company connection before the repository is created for the type
                // lookups.
                _connRepo.initConnStrCompany(guidempresa);
                // query is a comma-separated list of document GUIDs, split without trimming. Each
                // piece is checked inside the loop, and any exception there ends the request in
                // the catch blocks before any file is fetched.
                string[] guids = query.Split(',');

                DocumentRepository docRepository = new DocumentRepository(guidempresa);
                // Reused on each pass of the loop and overwritten by every type lookup.
                OutPutParameter docDbtype = null;
                // A new content manager is created for each call. It is used only after all GUIDs
                // have been resolved.
                IContentManager content = new ContentManager.ContentManager();

                // Armo la informacion requerida de los documentos que se deben solicitar en su storage correspondiente
                List<DocumentSearch> docSearch = new List<DocumentSearch>();
                // Handles every GUID in order. A GUID listed twice is looked up and added twice.
                for (int i = 0; i < guids.Count(); i++)
                {
                    string guid = guids[i];
                    ErrorHandlerService<Storage>.validGuidDocument(guid, MethodBase.GetCurrentMethod().Name, this);
                    LoggerMessage<Storage>.loggerVerbose(MethodBase.GetCurrentMethod().Name, "Busca el tipo de documento para el GUID: " + guid, this);

                    // Returns an output parameter; a null Value means the database has no type for
                    // this GUID.
                    docDbtype = docRepository.GetDocumentType(guid);

                    // The stored type value is turned into text and mapped by
                    // SqlConnector.getBDDocumentType to an enum name. An empty name means the type
                    // is unknown, and a non-empty name is parsed into DBDocumentType, ignoring
                    // case.
                    if (docDbtype.Value != null)
                    {
                        // Obtengo el tipo de documento segun el enum de la base de DigitalStorage
                        string dbDocType = SqlConnector.getBDDocumentType(docDbtype.Value.ToString());

                        // Si el resultado no es vacio obtengo el enum
                        if (!dbDocType.Equals(""))
                        {
                            // Obtengo el enum segun la base
                            DBDocumentType docTipo = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), dbDocType, true);
                            // Logs the resolved type before adding the GUID and its type to the
                            // list sent to the content manager.
                            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("El tipo de documento para el GUID: {0} es {1}", guid, docTipo.ToString()), this);

                            // Agrego a la estructura que se enviara a content
                            docSearch.Add(new DocumentSearch() { guidDocument = guid, dbDocumentType = docTipo });
                        }

                        else
                        {
                            // A type that maps to an empty name is logged with the same message as
                            // a missing GUID, and that GUID is skipped.
                            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("El GUID: {0} no esta definido en la base de datos", guid), this);
                        }
                    }
                    else
                    {
                        // A GUID that has no stored type is skipped, and the remaining GUIDs are
                        // still processed.
                        LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("El GUID: {0} no esta definido en la base de datos", guid), this);
                    }
                }

                // Files are requested only when at least one GUID was resolved; otherwise the
                // method falls through to the 204 reply.
                if (docSearch.Count() > 0)
                {
                    // Solicito la obtencion de los documentos del Content Manager
                    IEnumerable<ContentDocument> documents = content.getContentDocs(guidempresa, docSearch);

                    // Every file becomes one part of a multipart/mixed body, and the parts are
                    // separated by the fixed boundary given here.
                    MultipartContent responseContent = new MultipartContent("mixed", "----NUEVO ARCHIVO----");
                    //Pasa por cada uno de los archivos que se obtuvieron
                    foreach (ContentDocument document in documents)
                    {
                        // Se crea el contenido del archivo
                        StreamContent _document = new StreamContent(document.content);

                        // Se adjuntan los encabezados de la respuesta
                        _document.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                        // The part's disposition name carries the document GUID and the filename
                        // carries the stored file name, so the client can tell the parts apart.
                        _document.Headers.ContentDisposition.Name = document.guidDocument;
                        _document.Headers.ContentDisposition.FileName = document.filename;
                            // Each part takes the content type returned for that document by the
                            // content manager.
                            _document.Headers.ContentType = new MediaTypeHeaderValue(document.contentType);
                        // Reading Length requires the document's stream to support seeking.
                        _document.Headers.ContentLength = document.content.Length;
                        // Parts are added in the order the content manager returns the documents.
                        responseContent.Add(_document);
                    }
                    
                    // The stop entry is written through SaciLog, not LoggerMessage, before the
                    // body is returned.
                    SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para obtener un listado de documentos", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
                    // The response header is set to multipart/mixed.
                    WebOperationContext.Current.OutgoingResponse.ContentType = "multipart/mixed";
                    // MultipartContent works out its total length from its parts and boundaries.
                    // The cast requires that length to be known.
                    WebOperationContext.Current.OutgoingResponse.ContentLength = (long)responseContent.Headers.ContentLength;
                    // Returns the whole serialized multipart body as one stream.
                    return await responseContent.ReadAsStreamAsync();
                }

                // Reached when no GUID was resolved to a document type.
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para obtener un listado de documentos", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
                // Answers 204 with a reason phrase and a null stream.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";

                return null;
            }
            catch (StorageException ex)
            {
                // Logs the StorageException message at critical level through SaciLog.
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message, "Trace", 0, 1, SaciLog.TraceEventType.Critical, "Storage", null));

                // The error JSON and its stream are built inside a task that is awaited below. The
                // status code and content type are set on the response while that task runs.
                Task<MemoryStream> errorTask = Task.Factory.StartNew(() =>
                {
                    String exMessage = JsonConvert.SerializeObject(ex.details);
                    return new MemoryStream(Encoding.UTF8.GetBytes(exMessage));
                });
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                // Unlike the other methods, this reply sets no ContentLength.
                return await errorTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error object is built before the task starts, and only its serialization
                // runs inside the task.
                StorageExceptionMsg expMsg = ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                Task<MemoryStream> errorTask = Task.Factory.StartNew(() =>
                {
                    String exMessage = JsonConvert.SerializeObject(expMsg);
                    return new MemoryStream(Encoding.UTF8.GetBytes(exMessage));
                });
                // Marks the reply as a 500 with a JSON body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                return await errorTask.ConfigureAwait(false);
            }
        }

    }
}
