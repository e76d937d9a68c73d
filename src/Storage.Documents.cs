/*
 * Serves documents stored per tenant company over a web endpoint, answering every call with a
 * Stream. Each public method writes its status code, content type and length onto
 * WebOperationContext.Current.OutgoingResponse. Each method first checks the GUIDs it is given and
 * then switches _connRepo to the company's connection. Only after that does it build repositories
 * or the ContentManager. Downloads look up each document's stored type, turn it into a
 * DBDocumentType, and then ask IContentManager for the bytes. UpdateDocument does the reverse: it
 * parses a multipart upload, writes serialized Metadata through StoredProcOperations, then writes
 * the raw bytes to the content manager. Failures come back as JSON: StorageException details give
 * 400, and other exceptions give ErrorHandlerService's default payload.
 */
using ContentManager;
using ContentManager.Entities;
using DSLCommon;
using DSLCommon.ErrorHandling;
using DSLCommon.SQLStorage;
using IStorageRestService;
using AllaZa.CommonDC;
using AllaZa.CommonDC.ErrorHandling;
using AllaZa.Repository;
using AllaZa.Repository.Parameters;
using AllaZa.SQLQM;
using Newtonsoft.Json;
using SaciLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AllaZa
{
    public partial class Storage : IWebApiConfig
    {
        /// <summary>
        /// Returns one document's raw content as a download. On success it returns the content
        /// manager's own stream with the Content-Disposition, Content-Type and Content-Length
        /// headers set. A document with no stored type becomes a 400 JSON error, a search that
        /// yields no content gives 204 with a null body, and other failures give 400 or 500 JSON
        /// depending on the exception type.
        /// </summary>
        public Stream GetDocumentOneFile(string guidempresa, string guiddoc)
        {
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Incia servicio para obtener el contenido de un documento", this);

            string response = string.Empty;
            string message = string.Empty;

            MemoryStream res = new MemoryStream();

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);

                // Must run before DocumentRepository and the content manager are used, so that
                // they read from this company's database rather than from a previous one.
                this._connRepo.initConnStrCompany(guidempresa);

                DocumentRepository documentRepo = new DocumentRepository(guidempresa);

                // El valor de esta variable se usara para crear la carpeta del documento
                OutPutParameter documentTypeDB = documentRepo.GetDocumentType(guiddoc);

                // A null type means the GUID has no row in the database. Throwing StorageException
                // here sends control to the catch below, which serializes errorDetails as a 400
                // response.
                if (documentTypeDB.Value == null)
                {
                    message = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "El Documento no se encuentra en el ADD");
                    Logger.Write(new LogEntry(message, "Trace", 1, 1, TraceEventType.Error, "GetDocumentOneFile", null)); 
                    StorageExceptionMsg errorDetails = new StorageExceptionMsg
                    {
                        code = PropertiesGlobals.MSG_ERROR_ADD_DOCUMNETNULL,
                        message = message,
                        cause = "El Documento no se encuentra en la base de datos",
                        clientMessage = "El Documento no se encuentra en el ADD",
                        type = StorageErrors.getDescription(AddErrorType.NegocioError),
                        category = StorageErrors.getDescription(AddErrorCategory.NegocioADD)
                    };

                    throw new StorageException(message, errorDetails);
                }

                // The pattern keeps only the leading run of letters, so a stored value such as
                // "ABC12" becomes "ABC". Because '*' also allows an empty match, a value that
                // starts with a non-letter yields "" rather than failing here.
                Regex rgx = new Regex("([a-zA-Z]*)");
                string docTypeString = SqlConnector.getBDDocumentType(rgx.Match(documentTypeDB.Value.ToString()).Value);
                // The parse ignores case, so a mapped value of "xml" or "XML" gives the same
                // member. A name with no matching member makes Enum.Parse throw, and the general
                // catch answers with JSON.
                var documentType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), docTypeString, true);
                LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Incia busqueda en el ContentManager", this);
                IContentManager cm = new ContentManager.ContentManager();
                List<DocumentSearch> lstDocumentSearch = new List<DocumentSearch>();                
                // The search list holds exactly one entry, so at most this document is expected
                // back, and only the first returned item is used.
                lstDocumentSearch.Add(new DocumentSearch() { guidDocument = guiddoc, dbDocumentType = documentType });
                IEnumerable<ContentDocument> result = cm.getContentDocs(guidempresa, lstDocumentSearch);
                LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina busqueda en el ContentManager", this);

                // Both Count() and each FirstOrDefault() call enumerate result again. The code
                // relies on every pass yielding the same first item whose content stream is
                // returned.
                if(result.Count() > 0 && result.FirstOrDefault().content != null)
                {
                    // Rewinds the stream, because the content manager may hand it back positioned
                    // at its end after writing. Without this the client would receive zero bytes.
                    result.FirstOrDefault().content.Position = 0;
                    try
                    {                        
                        StreamReader reader = new StreamReader(result.FirstOrDefault().content);

                        // The client sees the stored filename as the download name. ContentLength
                        // is taken from the whole stream length, which is valid only because
                        // Position was just reset to 0.
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition", "attachment; filename=" + result.FirstOrDefault().filename);
                        WebOperationContext.Current.OutgoingResponse.ContentType = result.FirstOrDefault().contentType;
                        WebOperationContext.Current.OutgoingResponse.ContentLength = result.FirstOrDefault().content.Length;
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza servicio para obtener el documento", this);
                        return result.FirstOrDefault().content; 
                    }
                    catch (Exception ex)
                    {
                        // Only failures while setting the headers land here. They are answered as
                        // a 500 JSON body instead of being passed to the outer handlers.
                        LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                        message = String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                        response = JsonConvert.SerializeObject(new StorageExceptionMsg
                        {
                            code = PropertiesGlobals.MSG_ERROR_BD,
                            message = message,
                            cause = "Ocurrio un error durante el proceso",
                            clientMessage = "Error al realizar el proceso",
                            type = StorageErrors.getDescription(AddErrorType.AplicactionErro),
                            category = StorageErrors.getDescription(AddErrorCategory.TablasADD)
                        });
                        res = new MemoryStream(Encoding.UTF8.GetBytes(response));

                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                        WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                        WebOperationContext.Current.OutgoingResponse.ContentLength = res.Length;

                        return res;
                    }
                }

               
                LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza servicio para obtener el documento", this);
                // A 204 with a null stream covers both an empty search result and a first item
                // whose content is null.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontro un documento";
                return null; 
                
            }
            catch (StorageException ex)
            {
                // Covers the missing-type case above and any StorageException raised by the GUID
                // checks or repositories. The details object carried by the exception becomes the
                // 400 body.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                response = JsonConvert.SerializeObject(ex.details);
                res = new MemoryStream(Encoding.UTF8.GetBytes(response));
                LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza servicio para obtener el documento", this);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = res.Length;

                return res;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed Enum.Parse or a content manager error,
                // becomes ErrorHandlerService's default payload with status 500.
                response = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                res = new MemoryStream(Encoding.UTF8.GetBytes(response));
                LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza servicio para obtener el documento", this);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = res.Length;

                return res;
            }
        }

        /// <summary>
        /// Bundles several documents into one zip download. guids is a comma-separated list; each
        /// entry whose type is known is searched, and unknown ones are logged and skipped. If none
        /// are known the answer is 204 with no body; otherwise a zip with a random GUID filename is
        /// returned.
        /// </summary>
        public Stream GetDocumentsZipFile(string guidempresa, string guids)
        {
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia servicio para obtener un zip de archivos", this);
            string response = string.Empty;

            MemoryStream res = null;            

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                //Se cambia conexion a BD tenant
                _connRepo.initConnStrCompany(guidempresa);

                // The split does no trimming, so "a, b" gives "a" and " b". The second value, with
                // its leading space, is looked up as written.
                string[] lstGuidDocs = guids.Split(',');

                DocumentRepository documentRepo = new DocumentRepository(guidempresa);
                IContentManager contentManager = new ContentManager.ContentManager();
                List<DocumentSearch> lstDocumentSearch = new List<DocumentSearch>();

                for (int i = 0; i < lstGuidDocs.Count(); i++)
                {
                    string guid = lstGuidDocs[i];
                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Busca el tipo de documento para el GUID: {0}", guid), this);
                    OutPutParameter documentTypeDB = documentRepo.GetDocumentType(guid);
                    // Unlike GetDocumentOneFile, the raw stored value is passed to
                    // getBDDocumentType without first keeping only its leading letters. A null
                    // type or an empty mapped string marks the GUID as unknown.
                    string docTypeString = documentTypeDB.Value != null ? SqlConnector.getBDDocumentType(documentTypeDB.Value.ToString()) : string.Empty;
                    // Unknown GUIDs are not an error: they are only logged, so a list of three
                    // where one is unknown still produces a zip of the other two.
                    if (documentTypeDB.Value != null && !docTypeString.Equals(string.Empty))
                    {
                        var documentType = (DBDocumentType)Enum.Parse(typeof(DBDocumentType), docTypeString, true);
                        LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("El tipo de documento para el GUID: {0} es {1}", guid, documentType.ToString()), this);
                        lstDocumentSearch.Add(new DocumentSearch() { guidDocument = guid, dbDocumentType = documentType });
                    }
                    else
                    {
                        LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("El GUID {0} no esta definido en la base de datos", guid), this);
                    }
                }

                // The content manager is queried only when at least one GUID resolved. This avoids
                // a search with an empty list and leads to the 204 path instead.
                if(lstDocumentSearch.Count() > 0)
                {

                    IEnumerable<ContentDocument> result = contentManager.getContentDocs(guidempresa, lstDocumentSearch);
                    MemoryStream outputStream = new MemoryStream();

                    // Each returned document becomes one entry named by its filename. The zip is
                    // written into outputStream before the ZipFile is disposed by the using block.
                    using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                    {
                        foreach (ContentDocument doc in result)
                        {
                            zip.AddEntry(doc.filename, doc.content);
                        }

                        // After Save the stream's position sits at its end. ContentLength reads
                        // Length, which does not depend on position, and the rewind below is what
                        // lets the client read from the first byte.
                        zip.Save(outputStream);
                        LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina servicio para obtener un zip de archivos", this);
                        WebOperationContext.Current.OutgoingResponse.ContentType = "application/zip";
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition", "attachment; filename=" + Guid.NewGuid().ToString() + ".zip");
                        WebOperationContext.Current.OutgoingResponse.ContentLength = outputStream.Length;

                        outputStream.Position = 0;

                        return outputStream;
                    }
                }

                // Reached only when no GUID in the list resolved to a document type.
                LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina servicio para obtener un zip de archivos", this);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";

                return null;
            }
            catch (StorageException ex)
            {
                // StorageException details are serialized as a 400 JSON body, the same as in the
                // other methods.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                response = JsonConvert.SerializeObject(ex.details);
                res = new MemoryStream(Encoding.UTF8.GetBytes(response));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = res.Length;

                return res;
            }
            catch (Exception ex)
            {
                // Unlike the other methods in this class, exceptions that are not StorageException
                // are also answered here with status 400, not 500.
                response = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                res = new MemoryStream(Encoding.UTF8.GetBytes(response));

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = res.Length;

                return res;
            }
        }

        /// <summary>
        /// Lists the document types known for a company as a JSON array. Each item has a 1-based
        /// index, an upper-cased code and the type name as stored. An empty result gives 204 with a
        /// null body.
        /// </summary>
        public Stream GetDocumentTypeList(string guidempresa)
        {
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para obtener los tipos de documento", this);
            
            string response = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                
                //Se cambia conexion a BD tenant
                this._connRepo.initConnStrCompany(guidempresa);

                // DataContext runs its queries against the connection chosen by the
                // initConnStrCompany call above, with GuidEmpresa set to the same company.
                DataContext dataContext = new DataContext();
                dataContext.GuidEmpresa = guidempresa;
                List<IDataParameter> parameters = new List<IDataParameter>();
                parameters.Add(new SqlParameter("@GuidCompany", guidempresa));

                List<object> lstObj = new List<object>();

                // Runs the stored procedure with the company GUID as its only parameter. Its
                // "TYPE" column feeds both code and description below.
                var result = dataContext.ExecuteStoredProcWithResults("spGetTypeDocuments", parameters, "DB_Directory");
                // Index numbering starts at 1 and follows the row order returned by the procedure.
                int counter = 1;
                foreach (DataRow row in result.Rows)
                {
                    // For a row whose TYPE is "Poliza", the item is {index:1, code:"POLIZA",
                    // description:"Poliza"}. A DBNull TYPE gives an empty string for both fields.
                    var item = new
                    {
                        index = counter,
                        code = row["TYPE"].ToString().ToUpper(),
                        description = row["TYPE"].ToString()
                    };

                    lstObj.Add(item);
                    counter++;
                }

                // Only a non-empty list is serialized. The success response is sent after the try
                // block, so control leaves the try normally with response filled.
                if (lstObj.Count > 0)
                {
                    response = JsonConvert.SerializeObject(lstObj);
                }
                else
                {
                    LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para obtener los tipos de documento", this);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";

                    return null;
                }

            }
            catch (StorageException ex)
            {
                // Unlike the stream-based error paths, ContentLength here is the UTF-8 byte count
                // of the JSON text. That count matches the bytes in the MemoryStream built from
                // the same string.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                response = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

                return new MemoryStream(Encoding.UTF8.GetBytes(response));
            }
            catch (Exception ex)
            {
                // Unexpected failures, including database errors from the stored procedure, become
                // a 500 response with ErrorHandlerService's default payload.
                response = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

                return new MemoryStream(Encoding.UTF8.GetBytes(response));
            }

           
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para obtener los tipos de documento", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            // A byte count, not a character count, is required because non-ASCII text such as "ó"
            // takes two bytes in UTF-8. Using response.Length would report too few bytes.
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

            return new MemoryStream(Encoding.UTF8.GetBytes(response));
        }

        /// <summary>
        /// Replaces a document's metadata and stored content from a multipart upload. tipodocumento
        /// selects both the MetadataType used to build the Metadata body and the
        /// ContentManager.DocumentType used for storage. On success the JSON reply echoes the GUID
        /// together with the uuid and fecha values read back from the metadata repository.
        /// </summary>
        public Stream UpdateDocument(string guidempresa, string guiddoc, string tipodocumento, Stream datatoupdate)
        {
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para actualizar un documento", this);
            string response = string.Empty;
            string message = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                
                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);
                MetadataType documentType;
                // Parses tipodocumento into documentType. Validation failures surfacing as
                // StorageException are answered with 400 by the first catch.
                ErrorHandlerService<Storage>.invalidEnum<MetadataType>(tipodocumento, MethodBase.GetCurrentMethod().Name, this, out documentType);
                
                //Se cambia conexion a BD tenant
                this._connRepo.initConnStrCompany(guidempresa);

                MultipartParser parser = new MultipartParser(datatoupdate);
                IContentManager cm = new ContentManager.ContentManager();
                DocumentRepository documentRepo = new DocumentRepository(guidempresa);

                // Keeps the leading letters and upper-cases them, so "pdf" or "Pdf2" become "PDF"
                // before the case-sensitive Enum.Parse. A value with no matching
                // ContentManager.DocumentType member throws and is answered by the general catch.
                Regex rgx = new Regex("([a-zA-Z]*)");
                Match match = rgx.Match(tipodocumento);
                ContentManager.DocumentType contentDocumentType = (ContentManager.DocumentType)Enum.Parse(typeof(ContentManager.DocumentType), match.Value.Trim().ToUpper());

                // If no file part could be parsed, control goes to the else branch, which throws a
                // StorageException so the caller gets 400.
                if (parser.Success)
                {
                    // This UTC string is passed to the content manager only. The
                    // Metadata.TimeStamp set later uses local DateTime.Now instead.
                    DateTime firstTimestamp = DateTime.Now.ToUniversalTime();
                    string TimeStamp = firstTimestamp.ToString("yyyy-MM-dd HH:mm:ss");

                    // PDFs keep the uploaded filename, which also provides the extension used
                    // below. Every other type is stored as "<guiddoc>.xml".
                    string fileName = contentDocumentType == ContentManager.DocumentType.PDF ? parser.Filename : guiddoc + ".xml";

                    MetadataRepository metadataRepo = new MetadataRepository(guidempresa);

                    _storedProcOps = new StoredProcOperations(guidempresa);
                    OutPutParameter documentTypeDB = documentRepo.GetDocumentType(guiddoc);

                    // The upload is decoded as UTF-8 for the XML branches. The PDF branch ignores
                    // this text and uses the raw bytes.
                    string buffer = Encoding.UTF8.GetString(parser.FileContents);

                    Metadata m = new Metadata();

                    // Builds m.Document as a serialized Document element. The PDF case embeds
                    // Base64 bytes, the listed report types embed validated XML, and every other
                    // type embeds the parsed XML unchanged.
                    switch (documentType)
                    {
                        case MetadataType.PDF:

                            // For "report.pdf" the extension is ".pdf", which is upper-cased to
                            // ".PDF", and Substring(1, 3) gives "PDF". A filename without an
                            // extension gives "", and Substring(1, -1) then throws, so the caller
                            // gets 500.
                            string outputExtension = Path.GetExtension(fileName);
                            // The binary file is wrapped as <string>base64</string>, so the Body
                            // stays a valid XML element whatever the bytes are.
                            string b64 = Convert.ToBase64String(parser.FileContents);
                            Document doc = new Document
                            {
                                Body = Serializer.GetXMLElement("<string>" + b64 + "</string>"),
                                Compressed = false,
                                Type = (DSLCommon.DocumentType)Enum.Parse(typeof(DSLCommon.DocumentType), outputExtension.Trim().ToUpper().Substring(1, outputExtension.Length - 1))
                            };
                            m.Document = Serializer.GetXMLElement(Serializer.SerializeObject(doc));
                            break;
                        // All these report types share one path, in which the XML must pass
                        // DocumentValidation. Its xmlValid output, not the uploaded text, becomes
                        // the stored Body.
                        case MetadataType.DIOT:
                        case MetadataType.POLIZA:
                        case MetadataType.GIVA:
                        case MetadataType.CONT:
                        case MetadataType.AUXILIARCANCELADO:
                        case MetadataType.FOLIO:
                        case MetadataType.AUDITORIACFDI:
                        case MetadataType.AUXILIARCANCELADOV2:
                        case MetadataType.CONCILIACIONCREDITOS:
                        case MetadataType.CONCILIACIONDEPOSITOS:
                        case MetadataType.DEPOSITOSPROCESADOS:
                        case MetadataType.CONCILIACIONFORMAPAGO:
                        case MetadataType.FLUJOEFECTIVOINICIO:
                        case MetadataType.FLUJOEFECTIVOREBOTE:
                        case MetadataType.LIBROCONTABLE:

                            // Setting XmlResolver to null stops LoadXml from fetching external
                            // DTDs or entities. Invalid characters are removed first so that
                            // LoadXml does not fail on them.
                            XmlDocument xmlVal = new XmlDocument();
                            xmlVal.XmlResolver = null;
                            string xmlContent = Util.removeInvalidCharacters(buffer);
                            xmlVal.LoadXml(xmlContent);

                            DocumentValidation validation = new DocumentValidation(xmlVal);
                            ValidateXMLResponse responseVal = validation.validateDocument();

                            Document xml = new Document
                            {
                                Body = Serializer.GetXMLElement(responseVal.xmlValid),
                                Compressed = false,
                                Type = DSLCommon.DocumentType.XML
                            };

                            m.Document = Serializer.GetXMLElement(Serializer.SerializeObject(xml));
                            break;
                        // Types not listed above are stored as the parsed XML's InnerXml with no
                        // DocumentValidation step. Malformed XML still throws in LoadXml and gives
                        // a 500.
                        default:

                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.XmlResolver = null;
                            string formatContent = Util.removeInvalidCharacters(buffer);
                            xmlDoc.LoadXml(formatContent);

                            Document d = new Document
                            {
                                Body = Serializer.GetXMLElement(xmlDoc.InnerXml),
                                Compressed = false,
                                Type = DSLCommon.DocumentType.XML
                            };
                            m.Document = Serializer.GetXMLElement(Serializer.SerializeObject(d));

                            break;
                    }

                    // Turns m.Document back into a Document and hashes only its serialized Body.
                    // This round trip gives every branch the same hash input, whether the body
                    // holds Base64 or XML.
                    m.Hash = Util.GetHashCodeFromString(
                        Serializer.SerializeObject(
                            Serializer.DeserializeObject<Document>(   
                                Serializer.SerializeObject(m.Document)).Body));

                    // Type and GuidDocument identify which stored metadata the serialized object
                    // replaces in UpdDocument.
                    m.TimeStamp = DateTime.Now;
                    m.Type = documentType;
                    m.GuidDocument = guiddoc;

                    string serializedMetadata = Serializer.SerializeObject(m);

                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, String.Format("Actualizacion del documento con el guid: {0}",guiddoc),this);
                    StoredProcOperations spOps = new StoredProcOperations(guidempresa);
                    // The metadata update runs before the content write, so the database record
                    // already reflects the new document when writeContentDoc is called.
                    spOps.UpdDocument(serializedMetadata, guidempresa, contentDocumentType);

                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, String.Format("Insercion del contenido con el guid: {0}",guiddoc), this);

                    // The content manager receives the original uploaded bytes, not the validated
                    // or reformatted body held in the metadata.
                    MemoryStream dataStream = new MemoryStream(parser.FileContents);
                    cm.writeContentDoc(guidempresa, guiddoc, fileName, dataStream, contentDocumentType.ToString(), TimeStamp);

                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, String.Format("Recuperacion de datos del documento con el guid: {0}",guiddoc), this);

                    // Read after both writes, so the returned values come from the updated
                    // document.
                    List<OutPutParameter> result = metadataRepo.MetadatOutValues(guiddoc, documentType);

                    string rfcemisor = string.Empty;
                    string fecha = string.Empty;
                    string uuid = string.Empty;

                    // With no output values, uuid and fecha stay empty strings, and the reply
                    // still reports "updated ok".
                    if (result.Any())
                    {
                        rfcemisor = result.Where(f => f.Field == "RFCEmisor").FirstOrDefault().Value.ToString();
                        fecha = result.Where(f => f.Field == "Fecha").FirstOrDefault().Value.ToString();
                        uuid = result.Where(f => f.Field.Equals("UUID")).FirstOrDefault().Value.ToString();
                    }

                    // For example, the reply reads {"guid":"<guiddoc>","uuid":"<UUID
                    // value>","fecha":"<Fecha value>","message":"updated ok"}, and it is sent
                    // after the try block.
                    response = JsonConvert.SerializeObject(new
                    {
                        guid = guiddoc,
                        uuid = uuid,
                        fecha = fecha,
                        message = "updated ok"
                    });
                }
                else
                {
                    // Reached when the multipart body held no file that could be parsed.
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "No se recupero ningun contenido", this);
                    throw new StorageException(message, PropertiesGlobals.MSG_ERROR_REST_CONTENT_PROPOTIES);
                }
            }
            catch (StorageException ex)
            {
                // Covers the failed upload above, invalid GUIDs and an invalid tipodocumento, all
                // answered with 400 and the exception's details.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                response = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

                return new MemoryStream(Encoding.UTF8.GetBytes(response));
            }
            catch (Exception ex)
            {
                // XML, parsing, database and content manager failures end here as a 500 response
                // with the default error payload.
                response = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

                return new MemoryStream(Encoding.UTF8.GetBytes(response));
            }

            // Only the success path reaches this point, because every catch returns its own error
            // stream.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para actualizar un documento", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(response);

            return new MemoryStream(Encoding.UTF8.GetBytes(response));
        }
    }
}
