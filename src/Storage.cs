/*
 * Exposes three web operations over a company's document store, each returning JSON in a UTF-8
 * MemoryStream: list dictionary tags for a document type, add documents from a multipart body, and
 * delete a document with its content. All three follow one shape: check the company guid, do the
 * work, then set content type and byte length on the outgoing response. A StorageException becomes
 * a 400 with its details, and any other exception becomes a 500 built by defaultException. The add
 * and delete paths call _connRepo.initConnStrCompany before creating repositories or running
 * stored procedures, so that call must stay first.
 */
using SaciLog;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SaciReferences.ConfigurationServices;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Configuration;
using DSLCommon;
using AllaZa.Repository;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using DSLCommon.ErrorHandling;
using DigitalStorage.SQL.QM;
using DigitalStorage.SQL.QM.Config.DataSources;
using DigitalStorage.SQL.QM.ADD;
using DigitalStorage.SQL.QM.ADD.Interface;
using AllaZa.Repository.Parameters;
using Ionic.Zip;
using AllaZa.CommonDC;
using System.Reflection;
using AllaZa.CommonDC.ErrorHandling;
using System.Net;

namespace AllaZa
{
    public partial class Storage : IStorageRestService.IWebApiConfig
    {
        /// <summary>
        /// Assigned only in DeleteDocument, once per call, with that call's company guid;
        /// AddDocument builds its own local instance for each part instead.
        /// </summary>
        private StoredProcOperations _storedProcOps;
        /// <summary>
        /// Created once per Storage instance with the special connection string; each add or delete
        /// call then switches it to the caller's company before any repository is built.
        /// </summary>
        private ConnectionRepository _connRepo;
        private ConfigurationClient _config;
        /// <summary>
        /// Sent as the Content-Type of every JSON body, on success and on both error paths.
        /// </summary>
        private string _contentTypeJson = "application/json";

        /// <summary>
        /// The special connection string is set up here, at construction; company-specific strings
        /// are set later, per request.
        /// </summary>
        public Storage()
        {
            _config = new ConfigurationClient();
            _connRepo = new ConnectionRepository();
            _connRepo.initConnStrSpecial();
        }

        /// <summary>
        /// Configures the shared dictionary for the company and keeps the elements whose Documento
        /// contains tipodocumento, ignoring case. It returns them as a JSON array of tag objects.
        /// Unless the type mentions "certificado", it appends the METADATA elements. With no match,
        /// it answers 204 with a null stream.
        /// </summary>
        public Stream GetTagList(string guidempresa, string tipodocumento)
        {
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para obtener el listado de etiquetas", "Trace", 2, 1, TraceEventType.Start, "Storage", null));
            string message = string.Empty;
            try
            {               
                // If this throws a StorageException, the first catch turns it into a 400 carrying
                // its details.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                //Llamado al inicio del diccionario
                string path = ConfigurationManager.AppSettings["DictionaryPath"];
                // Configures the singleton before it is read on the next lines; the Dictionay read
                // below is whatever this call left in the shared Instance.
                DictionaryMapContext.Instance.ConfigDictionary(new ConfigQueryDataSource { Diccionario = path, GuidEmpresa = guidempresa });
                List<IDiccionarioElement> listdic = new List<IDiccionarioElement>();

                DictionaryMap diccionario = DictionaryMapContext.Instance.Dictionay;
                listdic.AddRange(diccionario.ToList());

                // Both sides are lowered, so "Factura" matches a Documento
                // "DatosDocumento_factura". A null tipodocumento or Documento throws here and ends
                // as a 500.
                List<IDiccionarioElement> dic = diccionario.Where(d => d.Documento.ToLower().Contains(tipodocumento.ToLower())).ToList();
                // Returning here skips the Stop log and the content headers at the end, so the
                // client gets 204 with only the status description.
                if (dic.Count == 0)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "El Documento no se encuentra en el ADD", this);
                    return null;
                }
                List<object> lstTags = new List<object>();
                // Property names become the JSON keys. visible and sumatoria are true only for
                // "si" in any case, so "SI" gives true while "Sí" gives false. A null Visible or
                // Suma throws and ends as a 500.
                var tags = (from x in dic
                         select new
                         {
                             id = x.IdItem,
                             etiqueta = x.Etiqueta,
                             tipodato = x.TipoDato,
                             orden = x.Orden,
                             descripcion = x.Descripcion,
                             agrupador = x.Agrupador,
                             visible = x.Visible.ToLower().Equals("si"),
                             sumatoria = x.Suma.ToLower().Equals("si")
                         }).ToList();

                lstTags.AddRange(tags);

                // The "certificado" check ignores case, but the METADATA filter below is
                // case-sensitive and takes only Documento values containing that exact uppercase
                // text.
                if (!tipodocumento.ToLower().Contains("certificado"))
                {
                    var metadataTags = (from x in diccionario.Where(d => d.Documento.Contains("METADATA")).ToList()
                             select new
                             {
                                 id = x.IdItem,
                                 etiqueta = x.Etiqueta,
                                 tipodato = x.TipoDato,
                                 orden = x.Orden,
                                 descripcion = x.Descripcion,
                                 agrupador = x.Agrupador,
                                 visible = x.Visible.ToLower().Equals("si"),
                                 sumatoria = x.Suma.ToLower().Equals("si")
                             }).ToList();

                    // Appended after the document's own tags, so those come first in the JSON
                    // array.
                    lstTags.AddRange(metadataTags);
                }

                // Contiene el listado de elementos de diccionario para retornar en el json
                // tipo de documento.
                message = JsonConvert.SerializeObject(lstTags);
            }
            catch (StorageException ex)
            {
                // Only StorageException lands here; the response is 400 with ex.details
                // serialized, and the Stop trace below is not written.
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                message = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped by defaultException and answered as 500.
                message = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }

            // Reached only on success; both catch blocks return before this point.
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para obtener el listado de etiquetas", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            // The length is the UTF-8 byte count, not the character count, so it matches the
            // stream: "é" is one character but two bytes.
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
            return new MemoryStream(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Turns each part of a multipart body into a Metadata record and inserts it with
        /// NewDocument. When the insert returns 2, the part's raw bytes are written through the
        /// content manager and the part is added to the output. A failing part is logged and
        /// skipped, and the loop goes on. If no part ends up in the output, the call fails with
        /// TRANSACTION_FAILED; otherwise it returns the successes as a JSON array.
        /// </summary>
        public Stream AddDocument(string guidempresa, string tipodocumento, Stream documentcontent)
        {
            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para agregar un nuevo documento", this);
            string message = string.Empty;

            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                MetadataType mdType;
                // Fills mdType from tipodocumento; the parsing switch and every stored record use
                // it.
                ErrorHandlerService<Storage>.invalidEnum(tipodocumento, MethodBase.GetCurrentMethod().Name, this, out mdType);

                // Must run before MetadataRepository and NewDocument below, which work against the
                // company set here.
                _connRepo.initConnStrCompany(guidempresa);

                List<object> lstout = new List<object>();

                MultipartParser mdp = new MultipartParser(documentcontent);

                // The pattern takes the leading run of letters. "Compuestos" gives "Compuestos",
                // and "DatosDocumento_factura" stops at the underscore, giving "DatosDocumento".
                Regex regex = new Regex("([a-zA-Z]*)");
                Match matchedContentType = regex.Match(tipodocumento);

                // The indexer returns null when the header is missing, so ToString throws and the
                // request ends as a 500. The value is copied into every output entry.
                string applicationType = WebOperationContext.Current.IncomingRequest.Headers["ApplicationType"].ToString();
                // The letter prefix is upper-cased before parsing, so it must name a
                // ContentManager.DocumentType member exactly in uppercase. A type starting with a
                // non-letter yields an empty match, and Enum.Parse then throws, giving a 500.
                ContentManager.DocumentType documentType = (ContentManager.DocumentType)Enum.Parse(typeof(ContentManager.DocumentType), matchedContentType.Value.Trim().ToUpper());

                // When the parser reports no success, the else branch answers 400 with
                // NOT_VALID_XML.
                if (mdp != null && mdp.Success)
                {
                    // One content manager serves every part of the request.
                    ContentManager.IContentManager icm = new ContentManager.ContentManager();

                    foreach (MyContent cont in mdp.MyContents)
                    {
                        try
                        {
                            Metadata mdo = new Metadata();

                            // A fresh guid per part serves as the document id in metadata, storage
                            // and output.
                            string guiddoc = Guid.NewGuid().ToString();
                            string timestamp = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
                            // ZIP uploads keep the part's own file name; every other type is
                            // stored as "<guid>.xml".
                            string filename = documentType == ContentManager.DocumentType.ZIP ? cont.FileName : guiddoc + ".xml";

                            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Incia parseo del documento {0}", guiddoc), this);

                            switch (mdType)
                            {
                                case MetadataType.Compuestos:
                                    // The type comes from the extension without its dot:
                                    // "scan.pdf" gives ".pdf" and then "PDF". For non-ZIP requests
                                    // the name is "<guid>.xml", so the type is always XML. A name
                                    // with no extension makes Substring throw, and the per-part
                                    // catch skips that part.
                                    string extension = Path.GetExtension(filename);
                                    // Binary parts are not parsed; the raw bytes are
                                    // base64-encoded and wrapped in a <string> element to form the
                                    // body.
                                    string base64 = Convert.ToBase64String(cont.Data);
                                    Document dbase = new Document();
                                    dbase.Body = Serializer.GetXMLElement("<string>" + base64 + "</string>");
                                    dbase.Compressed = false;
                                    dbase.Type = (DocumentType)Enum.Parse(typeof(DocumentType), extension.Trim().ToUpper().Substring(1, extension.Length - 1));
                                    mdo.Document = Serializer.GetXMLElement(Serializer.SerializeObject<Document>(dbase));
                                    break;
                                case MetadataType.CAEBECBANG:
                                case MetadataType.CAENCABANG:
                                case MetadataType.DatosDocumento:
                                case MetadataType.DatosDocumento_certificado:
                                case MetadataType.DatosDocumento_conocimiento:
                                case MetadataType.DatosDocumento_factura:
                                case MetadataType.DatosDocumento_facturaAsociada:
                                case MetadataType.DatosDocumento_listaempaque:
                                case MetadataType.DatosDocumento_Manifiesto:
                                case MetadataType.DatosDocumento_Mic:
                                case MetadataType.DatosDocumento_Trasbordo:
                                case MetadataType.GTMIEMBARQUE:
                                case MetadataType.GTMMBL:
                                case MetadataType.GTMMSV:
                                case MetadataType.METADATADOCUMENTOSSOPORTE:
                                    // A parse or validation failure here is logged and passed on:
                                    // the per-part catch skips this part with its message.
                                    try
                                    {
                                        XmlDocument xmlDocCae = new XmlDocument();
                                        var xmlcae = Util.removeInvalidCharacters(cont.StringData);
                                        xmlDocCae.LoadXml(xmlcae);

                                        // The body stored is resultcae.xmlValid from validation,
                                        // not the text that was uploaded.
                                        DocumentValidation dv = new DocumentValidation(xmlDocCae);
                                        var resultcae = dv.validateDocument();
                                        var docparser = new Document { Body = Serializer.GetXMLElement(resultcae.xmlValid ), Compressed = false, Type = DocumentType.XML };
                                        mdo.Document = Serializer.GetXMLElement(Serializer.SerializeObject<Document>(docparser));
                                    }
                                    catch (Exception e)
                                    {
                                        LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
                                        throw;
                                    }
                                    break;
                                // Types outside the listed cases are only checked for well-formed
                                // XML: a load failure skips the part, and the loaded InnerXml
                                // becomes the body without validation.
                                default:
                                    XmlDocument xmlDocMetadata = new XmlDocument();
                                    string xml = Util.removeInvalidCharacters(cont.StringData);
                                    xmlDocMetadata.LoadXml(xml);
                                    var docparserdefault = new Document { Body = Serializer.GetXMLElement(xmlDocMetadata.InnerXml), Compressed = false, Type = DocumentType.XML };
                                    mdo.Document = Serializer.GetXMLElement(Serializer.SerializeObject<Document>(docparserdefault));
                                    break;
                            }

                            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Termina parseo del documento {0}", guiddoc), this);
                            // The Document is serialized, read back, and only its Body is
                            // serialized again, so the hash covers the stored body rather than the
                            // uploaded bytes.
                            mdo.Hash = Util.GetHashCodeFromString(Serializer.SerializeObject<XmlElement>(Serializer.DeserializeObject<Document>(Serializer.SerializeObject<XmlElement>(mdo.Document)).Body));
                            mdo.TimeStamp = DateTime.Now;
                            mdo.Type = mdType;
                            mdo.GuidDocument = guiddoc;

                            string metadatosNuevoDoc = Serializer.SerializeObject<Metadata>(mdo);

                            // A new instance per part, separate from the _storedProcOps field.
                            StoredProcOperations storedProcOps = new StoredProcOperations(string.Empty);

                            // Created before the insert but only queried when the insert returns
                            // 2.
                            MetadataRepository rep = new MetadataRepository(guidempresa);
                            LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Insercion del documento con el guid: {0}", guiddoc), this);

                            int result = storedProcOps.NewDocument(metadatosNuevoDoc, guidempresa, documentType);
                            // Only 2 records the part as stored. Results 1 and 3, and any other
                            // value, add nothing to lstout, so they count as failures in the
                            // empty-output check below.
                            switch (result)
                            {
                                case 2:
                                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Recuperacion de datos del documento con el guid: {0}", guiddoc), this);
                                    // UUID falls back to an empty string when the output
                                    // parameters are empty or have no "UUID" field.
                                    List<OutPutParameter> ParamsOutput = rep.MetadatOutValues(guiddoc, mdType);
                                    string UUID = string.Empty;
                                    if (ParamsOutput.Any())
                                    {

                                        UUID = ParamsOutput.Where(f => f.Field.Equals("UUID")).FirstOrDefault() != null ?
                                                ParamsOutput.Where(f => f.Field.Equals("UUID")).FirstOrDefault().Value.ToString()
                                                : string.Empty;
                                    }

                                    // The content written is the original part bytes, not the
                                    // validated or base64 form kept in the metadata.
                                    MemoryStream ms = new MemoryStream(cont.Data);

                                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, string.Format("Insercion del contenido con el guid: {0}", guiddoc), this);
                                    // Runs only after the metadata insert returned 2. If it
                                    // throws, the per-part catch skips the part and it never
                                    // reaches the output list.
                                    icm.writeContentDoc(guidempresa, guiddoc, filename, ms, documentType.ToString(), timestamp);

                                    lstout.Add(new { uuidanexo = guiddoc, uuid = UUID, timestamp = timestamp, type = applicationType });
                                    break;
                                case 1:
                                    break;
                                case 3:
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Each failure overwrites message, so only the last failing part's
                            // text reaches the error response. If parts 1 and 3 fail, the client
                            // sees part 3's message.
                            message = $"{e.Message}";
                            LoggerMessage<Storage>.loggerCritical   (MethodBase.GetCurrentMethod().Name, e.Message, this);
                        }
                    }

                    // With at least one stored part, failures of the other parts are dropped and
                    // the response is 200 listing only the successes.
                    if (lstout.Count() == 0 )
                    {
                        LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, "No se inserto ningun documento", this);
                        StorageExceptionMsg serr = new StorageExceptionMsg()
                        {
                            code = ADDERRORCODE.TRANSACTION_FAILED,
                            message = message,
                            cause = "El Documento no se puede validar",
                            clientMessage = "El Documento es inválido",
                            type = StorageErrors.getDescription(AddErrorType.BADREQUEST),
                            category = StorageErrors.getDescription(AddErrorCategory.BUSINESSERROR),
                        };
                        // Caught by the StorageException handler below and answered as 400 with
                        // serr as the body.
                        throw new StorageException(message, serr);
                    }

                    // Replaces any per-part failure text with the list of stored parts.
                    message = JsonConvert.SerializeObject(lstout);
                }
                else
                {
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "No se recupero ningun contenido", this);
                    // message is still empty here, because nothing was parsed or tried yet.
                    StorageExceptionMsg serr = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.NOT_VALID_XML,
                        message = message,
                        cause = "No se recupero ningun contenido",
                        clientMessage = "No se recupero ningun contenido",
                        type = StorageErrors.getDescription(AddErrorType.BADREQUEST),
                        category = StorageErrors.getDescription(AddErrorCategory.BUSINESSERROR),
                    };
                    throw new StorageException(message, serr);
                }
            }
            catch (StorageException ex)
            {
                // Same mapping as in GetTagList: 400 with the exception details, with the Stop log
                // skipped.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                message = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }
            catch (Exception ex)
            {
                message = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }
            // Reached only when at least one part was stored.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para agregar un nuevo documento", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
            return new MemoryStream(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Passes straight through to AddDocument, which already loops over every part of the
        /// multipart body.
        /// </summary>
        public Stream AddDocuments(string guidempresa, string tipodocumento, Stream documentscontent)
        {
            return AddDocument(guidempresa, tipodocumento, documentscontent);
        }

        /// <summary>
        /// Reads the document's UUID and Type output values and answers 204 with a null stream when
        /// there are none. Otherwise it deletes the record through the stored procedure, then
        /// deletes its content by the letter prefix of Type. It returns uuidanexo, uuid and "delete
        /// ok".
        /// </summary>
        public Stream DeleteDocument(string guidempresa, string guiddoc)
        {            
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para eliminar el contenido de un documento", this);
            string message = string.Empty;
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);

                // Must run before DocumentRepository, and before the stored procedure below, uses
                // the company connection.
                _connRepo.initConnStrCompany(guidempresa);

                DocumentRepository _drep = new DocumentRepository(guidempresa);

                List<OutPutParameter> ParamsOutput = _drep.DeletedOutPutValues(guiddoc);
                string _UUID = string.Empty;
                string TypeDoc = string.Empty;

                if (ParamsOutput.Any())
                {

                    // With some output fields present but no "UUID" or "Type" field,
                    // FirstOrDefault yields null, and the Value access throws and ends as a 500.
                    _UUID = (ParamsOutput.Where(f => f.Field == "UUID").FirstOrDefault()).Value.ToString();
                    TypeDoc = (ParamsOutput.Where(f => f.Field == "Type").FirstOrDefault()).Value.ToString();

                }
                else
                {
                    // This early return skips the Stop log and the content headers, as in
                    // GetTagList.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    LoggerMessage<Storage>.loggerInfo(MethodBase.GetCurrentMethod().Name, "El Documento no se encuentra en el ADD", this);
                    return null;
                }

                _storedProcOps = new StoredProcOperations(guidempresa);
                // The record is deleted before its content; if content deletion then throws, the
                // client gets a 500 after the record is gone.
                _storedProcOps.DeleteDocument(guiddoc);

                // eliminar contenido
                ContentManager.IContentManager iCMneg = new ContentManager.ContentManager();
                // Takes the leading letters of Type, so "abc_1" gives "abc". Unlike AddDocument,
                // the value is not upper-cased before it is passed on.
                Regex regex = new Regex("([a-zA-Z]*)");
                Match matchedContentType = regex.Match(TypeDoc);
                iCMneg.deleteContentDoc(guidempresa, guiddoc, matchedContentType.Value.Trim(), false);

                message = JsonConvert.SerializeObject(new { uuidanexo = guiddoc, uuid = _UUID, result = "delete ok" });

            }
            catch (StorageException ex)
            {
                // Logged as an error rather than critical, but the client gets the same 400 with
                // the exception details.
                LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                message = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }
            catch (Exception ex)
            {
                // Any other exception, including null-field lookups above, ends as a 500.
                message = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
                return new MemoryStream(Encoding.UTF8.GetBytes(message));
            }
            // Reached only after both the record and its content were deleted without an
            // exception.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para eliminar el contenido de un documento", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(message);
            return new MemoryStream(Encoding.UTF8.GetBytes(message));
        }

    }
}
