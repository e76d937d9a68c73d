/*
 * Four web operations on the partial Storage class manage a company's repository: creating it
 * under a new GUID, deleting it, starting an asynchronous restore from a backup archive, and
 * updating one document's metadata. Each operation writes a JSON body into a MemoryStream and sets
 * the content type and byte length on the current WebOperationContext response. All but
 * CreateCompany validate the incoming GUIDs and point the shared _connRepo at the company before
 * touching its data. A StorageException becomes a 400 carrying its details object, and any other
 * exception becomes a 500 whose body comes from defaultException. Restore returns a process id at
 * once while a background Task does the work, and it records failures in ProviderDictionary under
 * that id.
 */
using BackupStorage;
using DSLCommon.ErrorHandling;
using DSLCommon.Parameters;
using DSLCommon.semaphore;
using IStorageRestService;
using AllaZa.CommonDC;
using AllaZa.CommonDC.ErrorHandling;
using AllaZa.Repository;
using AllaZa.Repository.Parameters;
using Newtonsoft.Json;
using RestoreStorage;
using SaciLog;
using SaciReferences.ConfigurationServices;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using static AllaZa.CommonDC.ErrorHandling.ErrorHandlerService<AllaZa.Storage>;

namespace AllaZa
{
    public partial class Storage : IWebApiConfig
    {
        /// <summary>
        /// The company GUID is made on the server, so the caller must keep the returned guidempresa
        /// to address the company later. Name, rfc and version in the response are echoed from the
        /// input, not read back from storage. There is only a general catch, so every failure here,
        /// whatever its type, returns a 500.
        /// </summary>
        public Stream CreateCompany(InputDataCompany dataempresa)
        {

            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para crear empresa", "Trace", 2, 1, TraceEventType.Start, "Storage", null));
            string json = string.Empty;

            try
            {
                // A new GUID is generated on every call, so two identical requests create two
                // separate companies.
                Guid _guidEmpresa = Guid.NewGuid();

                CompanyRepository _newCompanyRepo = new CompanyRepository(_guidEmpresa.ToString());
                _newCompanyRepo.CreateCompany(dataempresa);

                // The anonymous object's property names become the JSON keys, giving a body shaped
                // like {"guidempresa":"…","nombreempresa":…,"rfc":…,"version":…}.
                json = JsonConvert.SerializeObject(new
                {
                    guidempresa = _guidEmpresa,
                    nombreempresa = dataempresa.nombreempresa,
                    rfc = dataempresa.rfc,
                    version = dataempresa.version
                });
            }
            catch (Exception _ex)
            {
                json = JsonConvert.SerializeObject(defaultException(MethodBase.GetCurrentMethod().Name, _ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                // The length is the UTF-8 byte count of the same string that is encoded on the
                // next line, so the header matches the stream; json.Length would undercount text
                // such as "ó", which takes two bytes in UTF-8.
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }

            // The Stop trace entry is written only on the success path; both error branches return
            // before reaching it.
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para crear empresa", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));

        }

        /// <summary>
        /// Validation runs first, then the connection is set up, then the company info is read, and
        /// only then is the company deleted. The response carries the rfc and timeStamp of the
        /// removed company.
        /// </summary>
        public Stream DeleteCompany(string guidempresa)
        {
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para eliminar empresa", "Trace", 2, 1, TraceEventType.Start, "Storage", null));
            string json = string.Empty;

            try
            {
                validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                // The company's connection string is prepared only after the GUID has passed
                // validation, so a malformed GUID is rejected before any connection work begins.
                _connRepo.initConnStrCompany(guidempresa);

                CompanyRepository _companyRepo = new CompanyRepository(guidempresa);

                // This read comes before DeleteCompany so the rfc and timeStamp can still be
                // returned once the company's data is gone.
                OutputDataCompany _companyInfo = _companyRepo.getCompanyInfo();

                _companyRepo.DeleteCompany();

                json = JsonConvert.SerializeObject(new
                {
                    guidempresa = guidempresa,
                    rfc = _companyInfo.rfc,
                    timeStamp = _companyInfo.timeStamp,
                    resultado = "repository deleted"
                });
            }
            catch (StorageException ex)
            {
                // The exception message goes only to the trace log; the client sees the structured
                // details object serialized on the next line.
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                json = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                json = JsonConvert.SerializeObject(defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para eliminar empresa", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// After validation and connection setup, the GUID is lowercased, the backup path is
        /// checked for null, and the archive is extracted into a temporary folder. Its
        /// controlDocument.json is then read to confirm the backup belongs to this company. The
        /// restore itself runs on a background task, so the response only says the process started
        /// and gives its id.
        /// </summary>
        public Stream RestoreCompany(string guidempresa, InputDataRestore datatorestore)
        {
            string _json = string.Empty;

            string _msg = string.Empty;

            bool _ismandatory = false;
            // The process id exists before the try so that both catch blocks can record the
            // failure under the same id the success response would have returned.
            Guid _guidProcess = Guid.NewGuid();

            string _indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            string _folderName = string.Format("tmp_{0}", guidempresa);
            string _assemblyName = string.Format("{0}_SQL", guidempresa);
            // For guidempresa "abc", the folder is <indexLocationPath>/abc_SQL/tmp_abc, and the
            // control document is read from tmp_abc/controlDocument.json.
            string _destFolder = Path.Combine(Path.Combine(_indexLocationPath, _assemblyName), _folderName);
            string _formattedFileName = Path.Combine(_destFolder, "controlDocument.json");

            try
            {
                validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);

                _connRepo.initConnStrCompany(guidempresa);

                // Aseguramos que el guid de la empresa este en minusculas
                guidempresa = guidempresa.ToLower();

                // Validamos la ruta del respaldo
                if (datatorestore.backupname == null)
                {
                    // A null backupname is rejected as RESTORE_INVALID_PATH, which the
                    // StorageException handler turns into a 400.
                    _msg = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "La ruta del respaldo es invalida");
                    Logger.Write(new LogEntry(_msg, "Trace", 1, 1, TraceEventType.Error, "Storage", null));
                    StorageExceptionMsg _error = new StorageExceptionMsg
                    {
                        code = ADDERRORCODE.RESTORE_INVALID_PATH,
                        message = _msg,
                        cause = "La ruta del respaldo es invalida",
                        clientMessage = "Ruta del respaldo inválido",
                        type = StorageErrors.getDescription(AddErrorType.CLIENT),
                        category = StorageErrors.getDescription(AddErrorCategory.RESTORE)
                    };
                    throw new StorageException(_msg, _error);
                }

                // Establecemos si el respaldo es mandatorio o no
                _ismandatory = datatorestore.ismandatory;

                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para restaurar", "Trace", 2, 1, TraceEventType.Start, "Storage", null));

                // Creamos el proceso de restauracion del SQl
                RestoreSQLStorage restore = new RestoreSQLStorage();

                // Extraemos el contenido del archivo .zip
                if (!restore.extractFile(datatorestore.backupname, _destFolder, true))
                {
                    // extractFile unpacks the backup into _destFolder; a false return is reported
                    // as RESTORE_INVALID_CONTENT instead of trying to read a control document that
                    // may not be there.
                    _msg = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "El contenido del respaldo no es valido");
                    Logger.Write(new LogEntry(_msg, "Trace", 1, 1, TraceEventType.Error, "RestoreSQL", null));
                    StorageExceptionMsg _error = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.RESTORE_INVALID_CONTENT,
                        message = _msg,
                        cause = "El contenido del respaldo no es valido",
                        clientMessage = "Contenido de respaldo invalido",
                        type = StorageErrors.getDescription(AddErrorType.CLIENT),
                        category = StorageErrors.getDescription(AddErrorCategory.RESTORE)
                    };
                    throw new StorageException(_msg, _error);
                }

                // The control document is parsed into a dynamic object so GuidCompany can be read
                // by name. If that property is absent it reads as null, and the check below treats
                // it as an empty string.
                dynamic JsonCtrlDocument = JsonConvert.DeserializeObject<Object>(restore.getContentFile(_formattedFileName));

                // Validamos que el respaldo corresponda a la empresa indicada en la peticion
                string backupGuidCompany;
                // Both sides of the comparison are lowercased, because the Equals call below is
                // case-sensitive; without that, "ABC" and "abc" would count as different
                // companies.
                if (JsonCtrlDocument.GuidCompany != null)
                    backupGuidCompany = ((string)JsonCtrlDocument.GuidCompany).ToLower();
                else
                    backupGuidCompany = string.Empty;

                // With request "abc" and backup "abc" the restore goes ahead. With backup "xyz" it
                // fails with RESTORE_INVALID_COMPANY unless ismandatory is true; in that case the
                // check is skipped and another company's backup can be restored.
                if (!backupGuidCompany.Equals(guidempresa) && !_ismandatory)
                {
                    _msg = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "No se puede realizar una restauración a una empresa diferente del respaldo");
                    Logger.Write(new LogEntry(_msg, "Trace", 1, 1, TraceEventType.Error, "RestoreSQL", null));
                    StorageExceptionMsg _error = new StorageExceptionMsg();
                    _error.code = ADDERRORCODE.RESTORE_INVALID_COMPANY;
                    _error.message = _msg;
                    _error.cause = "No se puede realizar una restauración a una empresa diferente del respaldo";
                    _error.clientMessage = "La restauracion que se desea realizar es invalida";
                    _error.type = StorageErrors.getDescription(AddErrorType.CLIENT);
                    _error.category = StorageErrors.getDescription(AddErrorCategory.RESTORE);
                    throw new StorageException(_msg, _error);
                }

                // This runs before the task is created, so any exception it raises is caught below
                // and recorded against this process id.
                ProviderDictionary.canProcessProviderException(guidempresa, ProviderProcess.RESTORE, _guidProcess.ToString());

                // Creamos tarea asincrona para realizar la restauracion del respaldo
                Task _task = new Task(() => restore.restoreSQL(_guidProcess.ToString(), guidempresa, datatorestore.backupname, _ismandatory));
                // The task is started but never awaited. The response returns right away, and an
                // exception thrown inside restoreSQL does not reach these catch blocks or change
                // the status code.
                _task.Start();
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para restaurar", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
                _json = JsonConvert.SerializeObject(new
                {
                    id_proceso = _guidProcess.ToString(),
                    resultado = "Restore company"
                });
            }
            catch (StorageException _ex)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + _ex.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                _json = JsonConvert.SerializeObject(_ex.details);
                // The failure is stored under the company, the RESTORE process kind and this
                // process id, as "0|0|0|||" followed by the exception message.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + _ex.Message, ProviderProcess.RESTORE, _guidProcess.ToString());
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(_json);
                return new MemoryStream(Encoding.UTF8.GetBytes(_json));
            }
            catch (Exception _ex)
            {
                _json = JsonConvert.SerializeObject(defaultException(MethodBase.GetCurrentMethod().Name, _ex.Message, this));
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + _ex.Message, ProviderProcess.RESTORE, _guidProcess.ToString());
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(_json);
                return new MemoryStream(Encoding.UTF8.GetBytes(_json));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(_json);
            return new MemoryStream(Encoding.UTF8.GetBytes(_json));
        }

        /// <summary>
        /// The document's existing metadata is loaded first, both to confirm the document exists
        /// and to echo its RFCEmisor and Fecha values. The update goes through a stored procedure
        /// whose integer result picks the response. A missing document yields a 204 with a null
        /// stream rather than a JSON body.
        /// </summary>
        public Stream AddMetadata(string guidempresa, string guiddoc, InputArrayMetadata datatoadd)
        {
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para agregar metadata", "Trace", 2, 1, TraceEventType.Start, "Storage", null));
            string json = string.Empty;

            try
            {
                validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                validGuidDocument(guiddoc, MethodBase.GetCurrentMethod().Name, this);

                _connRepo.initConnStrCompany(guidempresa);
                var _metadataRepository = new MetadataRepository(guidempresa);

                List<OutPutParameter> _currentMetadata = _metadataRepository.MetadatOutValues(guiddoc);

                string _rfcEmisor = string.Empty;
                string _fecha = string.Empty;

                if (_currentMetadata.Any())
                {
                    // If rows exist but one lacks the "RFCEmisor" or "Fecha" field, FirstOrDefault
                    // yields null and reading .Value throws, which the general catch turns into a
                    // 500.
                    _rfcEmisor = _currentMetadata.Where(f => f.Field == "RFCEmisor").FirstOrDefault().Value.ToString();
                    _fecha = _currentMetadata.Where(f => f.Field == "Fecha").FirstOrDefault().Value.ToString();
                }
                else
                {
                    // A null return sends no body; the status and description set here are all the
                    // client receives, and the Stop trace entry is skipped.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: El Documento no se encuentra en el ADD", "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                    return null;
                }

                // _storedProcOps is a member of the class rather than a local, so each call
                // replaces the instance held by this Storage object.
                _storedProcOps = new StoredProcOperations(guidempresa);
                int resultado = _storedProcOps.UpdateDocumentMetadata(guiddoc, datatoadd);
                int resultadoExito = 0;

                // Result 1 ends like a missing document. Result 3 reports 0, and any value not
                // listed, such as 2, reports 1. Results 0 and 4 call invalidParameter; if that
                // call returns instead of throwing, the switch exits and a response with 0 is
                // built.
                switch (resultado)
                {
                    case 0:
                    case 4:
                        invalidParameter(MethodBase.GetCurrentMethod().Name, this, false);
                        break;
                    case 1:
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                        WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                        Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: El Documento no se encuentra en el ADD", "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                        return null;
                    case 3:
                        resultadoExito = 0;
                        break;
                    default:
                        resultadoExito = 1;
                        break;
                }

                // existe and modificado are both set from resultadoExito, so they always carry the
                // same value.
                json = JsonConvert.SerializeObject(new
                {
                    guidempresa = guidempresa,
                    rfcEmisor = _rfcEmisor,
                    fecha = _fecha,
                    resultados = new
                    {
                        existe = resultadoExito,
                        modificado = resultadoExito,
                    },
                    resultado = "metadata added"
                });
            }
            catch (StorageException ex)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage", null));
                json = JsonConvert.SerializeObject(ex.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                json = JsonConvert.SerializeObject(defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            // Like the other operations, the Stop entry is logged only when the method reaches the
            // success return.
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza el servicio para agregar metadata", "Trace", 2, 1, TraceEventType.Stop, "Storage", null));
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }
    }
}
