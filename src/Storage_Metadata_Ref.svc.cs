/*
 * Serves the Storage REST operations that update a document's metadata, read, create and delete
 * references between documents, and report which storage engine backs a company. Most operations
 * follow one path: write a start trace, check the GUIDs, prepare the company connection, call a
 * repository or stored-procedure wrapper, then serialize an anonymous object to JSON and return it
 * as a UTF-8 MemoryStream. A StorageException becomes its details with status 400, other
 * exceptions become a generic error payload with status 500, and an empty result returns null with
 * status 204. The write operations replace the shared _storedProcOps field with a
 * StoredProcOperations bound to the requested company before they use it.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using System.Web;
using System.Text;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.Generic;

using Ionic.Zip;
using Newtonsoft.Json;
using System.Data.SqlClient;

using AllaZa.CommonDC;
using AllaZa.CommonDC.ErrorHandling;
using AllaZa.Repository;
using AllaZa.Repository.Parameters;
using DSLCommon.Parameters;
using DSLCommon.ErrorHandling;
using SaciReferences.ConfigurationServices;
using IStorageRestService;

using Newtonsoft.Json.Linq;
using AllaZa.SQLQM;
using System.Diagnostics;
using ContentManager;

namespace AllaZa
{
    public partial class Storage : IWebApiConfig
    {
        #region "Service Implementation"

        /// <summary>
        /// Checks the requested metadata and applies it to one document through a stored procedure.
        /// It then answers with the document's RFCEmisor and Fecha values and how many items were
        /// applied.
        /// </summary>
        public Stream UpdateMetadata(string guidempresa, string guiddoc, InputArrayMetadata datatoupdate)
        {
            // The matching Stop entry is written only on the success path, so error and 204 exits
            // leave a Start entry with no Stop.
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para actualizar metadata", "Trace", 2, 1, SaciLog.TraceEventType.Start, "Storage", null));
            string messageStatus = string.Empty;
            try
            {
                // Both GUIDs are checked before any database work. An exception raised here is
                // caught below, giving 400 for a StorageException and 500 for any other type.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);

                //verify that company exists
                _connRepo.initConnStrCompany(guidempresa);

                MetadataRepository metadataRepo = new MetadataRepository(guidempresa);

                //Take RFC emisor and fecha to the Export EventTrans
                List<OutPutParameter> metadaOut = metadataRepo.MetadatOutValues(guiddoc);
                string rfc = string.Empty;
                string fecha = string.Empty;
                // An empty metadata list means the document is not stored for this company. The
                // method then returns 204 with a null body before the update is attempted.
                if (metadaOut.Any())
                {
                    // When a field name appears more than once, the first matching entry is taken.
                    rfc = metadaOut.Where(f => f.Field == "RFCEmisor").FirstOrDefault().Value.ToString();
                    fecha = metadaOut.Where(f => f.Field == "Fecha").FirstOrDefault().Value.ToString();
                }
                else
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: El Documento no se encuentra en el ADD"));
                    return null;
                }

                // The shared field is reassigned on each call, so the instance used below is
                // always bound to this request's company.
                _storedProcOps = new StoredProcOperations(guidempresa);


                DictionaryItem item = new DictionaryItem();

                // The payload is checked before anything is written. result.Item names the
                // offending tag, and that name is placed in clientMessage so the caller can see
                // which tag was rejected.
                ValidationItemResult result = item.IsMetadataItem(datatoupdate);

                if (!result.isValid)
                {
                    string message = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "El contenido o algún caracter de la petición es inválido");
                    SaciLog.Logger.Write(new SaciLog.LogEntry(message, "Trace", 1, 1, SaciLog.TraceEventType.Error, "Update Metadata", null));
                    StorageExceptionMsg details = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.UPD_METADATA_ERROR,
                        message = message,
                        cause = "El contenido o algún caracter de la petición es inválido",
                        clientMessage = "El contenido de la petición es inválido .No es posible actualizar la etiqueta: " + result.Item,
                        type = StorageErrors.getDescription(AddErrorType.SERVICE),
                        category = StorageErrors.getDescription(AddErrorCategory.CLIENT)

                    };
                    // Thrown inside the try, so the StorageException handler below returns these
                    // details as JSON with status 400.
                    throw new StorageException(message, details);
                }

                // The stored procedure's integer return code decides the response. Only code 1
                // ends the request early; the other handled codes fall through to the JSON
                // summary.
                int updateResult = _storedProcOps.UpdateDocumentMetadata(guiddoc, datatoupdate);
                var uprecords = 0;
                switch (updateResult)
                {
                    // Codes 0 and 4 both go to invalidParameter. If that call returns, uprecords
                    // stays 0 and the summary reports zero items.
                    case 0:
                    case 4:
                        ErrorHandlerService<Storage>.invalidParameter(MethodBase.GetCurrentMethod().Name, this, false);
                        break;
                    // Code 1 is answered like a missing document, with 204 and a null body.
                    case 1:
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                        WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                        SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: El Documento no se encuentra en el ADD"));
                        return null;
                    // Code 3 still produces the success summary, but with zero counts.
                    case 3:
                        uprecords = 0;
                        break;
                    // Any other code counts every submitted item. For example, with three entries
                    // in datatoupdate.data and a return code of 2, both counts are 3.
                    default:
                        uprecords = datatoupdate.data.Count;
                        break;
                }
                // created and updated always carry the same number, because both come from
                // uprecords.
                messageStatus = JsonConvert.SerializeObject(
                    new
                    {
                        guidCompany = guidempresa,
                        RFCEmisor = rfc,
                        Fecha = fecha,
                        metadataUpdate = new
                        {
                            created = uprecords,
                            updated = uprecords
                        },
                        status = "metadata updated"
                    }
                    );
            }
            catch (StorageException stex)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message));
                string messageStorageException = JsonConvert.SerializeObject(stex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                // The length is the UTF-8 byte count, not the character count. For example, "á"
                // counts as one character but two bytes, so accented messages would otherwise be
                // cut short.
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(messageStorageException);
                return new MemoryStream(Encoding.UTF8.GetBytes(messageStorageException));
            }
            catch (Exception ex)
            {
                // Any exception that is not a StorageException is logged by defaultException with
                // its message and answered with status 500.
                string messageException = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(messageException);
                return new MemoryStream(Encoding.UTF8.GetBytes(messageException));
            }
            // Reached only when the try block finishes without an early return.
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para actualizar metadata", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(messageStatus);
            return new MemoryStream(Encoding.UTF8.GetBytes(messageStatus));
        }
        #endregion

        #region "Metadata Extensions"
        /// <summary>
        /// Lists a document's references as JSON objects built from the rows of the repository's
        /// reference table.
        /// </summary>
        public Stream GetReference(string guidempresa, string guiddoc)
        {
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para obtener referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Start, "Storage", null));

            string jsonRef = string.Empty;
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);
                // The company connection must be prepared before the repository below reads any
                // data.
                _connRepo.initConnStrCompany(guidempresa);

                DocumentRepository doc = new DocumentRepository(guidempresa);
                DataTable Tabla = doc.GetReference(guiddoc);
                List<object> referenceList = new List<object>();

                // Each row is copied field by field into an anonymous object. The JSON property
                // names are the column names without their suffix, and Guid_Rel becomes "related".
                foreach (DataRow r in Tabla.Rows)
                {
                    referenceList.Add(new
                    {
                        guid = r["Guid_Exp"],
                        type = r["Type_Exp"],
                        timeStamp = r["TimeStamp_Exp"],
                        applicationType = r["ApplicationType_Exp"],
                        comment = r["Comment_Exp"],
                        related = r["Guid_Rel"]

                    });
                }
                // A table with zero rows returns 204 and a null body. On this path the Stop trace
                // is written here, because the shared tail is never reached.
                if (Tabla.Rows.Count > 0)
                {
                    jsonRef = JsonConvert.SerializeObject(referenceList);
                }
                else
                {
                    SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para obtener referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }

            }
            catch (StorageException stex)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message));
                jsonRef = JsonConvert.SerializeObject(stex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
            }
            catch (Exception ex)
            {
                jsonRef = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
            }
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para obtener referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));

            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
            return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
        }

        /// <summary>
        /// Creates references for several documents in one request. Each item carries its own
        /// document GUID, so only the company GUID is checked here.
        /// </summary>
        public Stream UpdateReference(string guidempresa, InputArrayReference datatoupdate)
        {
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para actualizar referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Start, "Storage", null));
            string jsonRef = string.Empty;
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                //verify that company exists
                _connRepo.initConnStrCompany(guidempresa);

                _storedProcOps = new StoredProcOperations(guidempresa);
                List<object> createdreference = new List<object>();

                // Each item gets its own stored-procedure call, and a failed item does not stop
                // the loop. An exception does end the loop, and calls already made for earlier
                // items are not undone by this method.
                foreach (InputDataReference reference in datatoupdate.data)
                {
                    string status = string.Empty;


                    var result = _storedProcOps.UpdateReference(guidempresa, reference.guid, reference);
                    // Only a return value of 1 counts as success. For example, an item with three
                    // associations and result 1 reports 3 and "Created"; any other result reports
                    // 0 and "Error".
                    var uprecords = result == 1 ? reference.association.Count : 0;
                    status = result == 1 ? "Created" : "Error";

                    createdreference.Add(new
                    {
                        guiddoc = reference.guid,
                        createdrref = uprecords,
                        status = status
                    });
                }

                // The list gets one entry per input item, so a count of zero happens only when
                // datatoupdate.data is empty. That case returns 204 with a null body.
                if (createdreference.Count() == 0)
                {
                    SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para actualizar referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));

                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }
                jsonRef = JsonConvert.SerializeObject(createdreference);
            }
            catch (StorageException stex)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message));
                jsonRef = JsonConvert.SerializeObject(stex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
            }
            catch (Exception ex)
            {
                jsonRef = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
            }
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para actualizar referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonRef);
            return new MemoryStream(Encoding.UTF8.GetBytes(jsonRef));
        }

        /// <summary>
        /// Deletes the references given in the comma-separated guids string from one document and
        /// reports how many were deleted.
        /// </summary>
        public Stream DeleteReference(string guidempresa, string guiddoc, string guids)
        {
            string jsonref = string.Empty;
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para eliminar referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Start, "Storage", null));
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                ErrorHandlerService<Storage>.validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);

                //verify that company exists
                _connRepo.initConnStrCompany(guidempresa);

                _storedProcOps = new StoredProcOperations(guidempresa);
                // The split is used only for counting; the stored procedure receives the whole
                // original string. For example, "a,b,c" gives three parts. An empty string still
                // splits into one element, and a null string throws, which leads to a 500
                // response.
                string[] refs = guids.Split(',');
                var result = _storedProcOps.DeleteReference(guiddoc, guids);

                // A return value of 1 reports the number of parts, for example 3 for "a,b,c". Any
                // other value reports 0 with status "error".
                var Deleterecords = result == 1 ? refs.Length : 0;
                var message = result == 1 ? "deleted" : "error";
                jsonref = JsonConvert.SerializeObject(new
                {
                    deleted = Deleterecords,
                    status = message
                });


            }
            catch (StorageException stex)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + stex.Message));
                jsonref = JsonConvert.SerializeObject(stex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonref);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonref));
            }
            catch (Exception ex)
            {
                jsonref = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonref);
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonref));
            }
            SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para eliminar referencias del documento", "Trace", 2, 1, SaciLog.TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(jsonref);
            return new MemoryStream(Encoding.UTF8.GetBytes(jsonref));
        }
        #endregion

        #region "Metadata Export"
        /// <summary>
        /// Reports which storage engine a company uses, "sql" or "lucene", along with version and
        /// size data. Unlike the other operations, the company GUID is not checked here and the
        /// connection is not prepared first.
        /// </summary>
        public Stream GetStorageInfo(string guidempresa)
        {
            // Logs through LoggerMessage helpers, where the other operations write SaciLog entries
            // directly.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Inicia el servicio para regresar datos del storage actual", this);
            string strObj = string.Empty;
            try
            {
                DataContext dataContext = new DataContext();
                CompanyRepository companyRepo = new CompanyRepository(guidempresa);
                // GuidEmpresa is assigned before isStorageSQL is called in the engine check below.
                dataContext.GuidEmpresa = guidempresa;

                string indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                // If the configured path does not exist, GetDirectories throws. That exception is
                // neither a StorageException nor a SqlException, so it falls to the last branch of
                // the catch and returns 500.
                string[] dirs = Directory.GetDirectories(indexLocationPath);

                //Verify that directory exists
                bool directoryExists = false;
                // Only the last segment of each subfolder path is compared with the company GUID,
                // and case is ignored because both sides are lowered. For example, a folder named
                // "ABC" matches a GUID "abc".
                foreach (var dir in dirs)
                {
                    if (Path.GetFileName(dir).ToLower().Equals(guidempresa.ToLower()))
                    {
                        directoryExists = true;
                        break;
                    }
                }
                // The data context is checked first. If it does not report SQL, a migration check
                // against the index folder can still select "sql"; otherwise the engine is
                // "lucene".
                string storageEngine = (dataContext.isStorageSQL()) ? "sql" :
                    (companyRepo.isMigrateFromBackup(indexLocationPath) ? "sql" : "lucene");
                dynamic storageInfo;
                // Only the lucene engine needs the company's index folder. An SQL-backed company
                // without that folder continues normally.
                if (storageEngine == "lucene" && !directoryExists)
                {
                    string message = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "La empresa aún no está registrada en el directorio de base de datos");
                    SaciLog.Logger.Write(new SaciLog.LogEntry(message, "Trace", 1, 1, SaciLog.TraceEventType.Error, "GetStorageInfo", null));
                    StorageExceptionMsg details = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.GET_EXPORTMETADATAINFO_ERROR,
                        message = message,
                        cause = "La empresa aún no está registrada en el directorio de base de datos",
                        clientMessage = "La empresa aún no se encuentra registrada en el ADD",
                        type = StorageErrors.getDescription(AddErrorType.SERVICE),
                        category = StorageErrors.getDescription(AddErrorCategory.CLIENT)

                    };
                    throw new StorageException(message, details);
                }
                // The lucene response is built from fixed literal values with a single size entry
                // of "0". Nothing is read from the index folder itself.
                if (storageEngine == "lucene")
                {
                    List<object> sizedir = new List<object>();
                    sizedir.Add(new
                    {
                        key = "lucene",
                        value = "0"
                    });

                    storageInfo = new
                    {
                        guidCompany = guidempresa,
                        addVersion = "1.0.3.0",
                        storageVersion = storageEngine,
                        providerVersion = "Lucene.NET 3.0.3.0",
                        dbSizes = sizedir,
                        lastEngineUpdate = "2012-10-26T03:46:57"
                    };
                }
                else
                {
                    // The SQL response copies the repository's data, but storageVersion is taken
                    // from the engine computed above rather than from xData.
                    var xData = companyRepo.getStorageInfo();
                    storageInfo = new
                    {
                        guidCompany = xData.guidCompany,
                        addVersion = xData.addVersion,
                        storageVersion = storageEngine,
                        providerVersion = xData.providerVersion,
                        dbSizes = xData.dbSizes,
                        lastEngineUpdate = xData.lastEngineUpdate
                    };
                }
                // Update message to client
                strObj = JsonConvert.SerializeObject(storageInfo);
            }
            catch (Exception ex)
            {
                // This method uses one catch block and sorts exceptions by type. Only a
                // StorageException gets status 400; every other branch returns 500.
                if (ex is StorageException)
                {
                    LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                    strObj = JsonConvert.SerializeObject((ex as StorageException).details);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                }
                else if (ex is SqlException)
                {
                    // Errors whose number is in this fixed list get the SqlException payload, and
                    // any other SQL error number gets the default payload. Both return status 500,
                    // so the list changes only the body sent back.
                    if ((ex as SqlException).Number == -2147217871 ||
                            (ex as SqlException).Number == -1 || (ex as SqlException).Number == -2 || (
                                (ex as SqlException).Number == 2 || (ex as SqlException).Number == 11) || (ex as SqlException).Number == 53 ||
                                    (ex as SqlException).Number == 233 || (ex as SqlException).Number == 1205)
                    {
                        strObj = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.SqlException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    }
                    else
                    {
                        strObj = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    }
                }
                else
                {
                    strObj = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;

                }
                // All error branches share this tail, so the content length always matches the
                // payload that was chosen.
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(strObj);
                return new MemoryStream(Encoding.UTF8.GetBytes(strObj));
            }
            // The stop trace is written only after a successful run.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Finaliza el servicio para datos del storage actual", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(strObj);
            return new MemoryStream(Encoding.UTF8.GetBytes(strObj));
        }
        #endregion

    }
}
