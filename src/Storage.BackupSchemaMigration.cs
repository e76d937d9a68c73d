/*
 * Exposes REST endpoints of the Storage service that back up a company database, merge companies,
 * read and unzip backup archives, check and update a company schema, and migrate index data to
 * SQL. Most endpoints validate the company GUID and point the connection repository at that
 * company before touching its data. Long jobs start in a background task, and the caller gets a
 * process GUID right away to track the work. Backup, merge, schema update and migration also
 * record failures in ProviderDictionary under that GUID. Every path writes its JSON body into a
 * MemoryStream and sets the content type and length on the current WebOperationContext.
 * StorageException becomes a 400 response, other exceptions become 500, and MigrateData answers
 * 400 for both.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using System.ServiceModel.Web;

using Newtonsoft.Json;

using SaciLog;
using DSLCommon.semaphore;
using DSLCommon.Parameters;
using DSLCommon.ErrorHandling;

using SaciReferences;
using SaciReferences.ConfigurationServices;

using AllaZa.CommonDC.ErrorHandling;

namespace AllaZa
{
    public partial class Storage : IStorageRestService.IWebApiConfig
    {
        /// <summary>
        /// Guarda un respaldo de BD de la empresa dentro de una ruta local
        /// </summary>
        /// <param name="guidempresa">Identificador de la empresa</param> 
        /// <param name="datatorestore">Datos del respaldo</param>
        /// <returns>Identificador del proceso</returns>
        public Stream BackupCompany(string guidempresa, InputDataBackup datatorestore)
        {
            // backupName, backupFSD and backupFSO are copied out of the request before the task
            // starts, so the lambda captures plain locals and not the request object.
            string backupName = string.Empty;
            bool backupFSD;
            bool backupFSO;
            string result = string.Empty;
            // The process GUID is created before the try block so that both catch blocks can store
            // the failure under the same id the caller would have received.
            Guid guidProcess = Guid.NewGuid();
            try
            {
                // The GUID check runs before the connection string is set. A malformed company id
                // therefore fails before any database access for that company.
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                // init connectionstring
                this._connRepo.initConnStrCompany(guidempresa);
                // A null backupName is turned into error 705 and a 400 response. A null
                // datatorestore would instead throw a NullReferenceException here, which falls
                // into the general catch and returns 500.
                if (datatorestore.backupName == null)
                {
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "La ruta del respaldo es invalida", this);
                    throw new StorageException("La ruta del respaldo es invalida", ADDERRORCODE.ERROR_705_STORAGE_SERVICE_INVALID_BACKUP_FILE_NAME);
                }
                else
                {   
                    // backupFSO is cast with (bool). If it is a nullable bool holding null, the
                    // cast throws InvalidOperationException, which the general catch turns into a
                    // 500 response.
                    backupName = datatorestore.backupName;
                    // asignamos los valores para
                    // el proceso de respaldo
                    backupFSD = datatorestore.backupFSD;
                    backupFSO = (bool)datatorestore.backupFSO;
                }
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia servicio para respaldar", "Trace", 2, 1, TraceEventType.Start));
                // Establecemos el flag en la tabla para
                // que se pueda procesar el proceso de exportacion
                // pues HABER si ya hay un proceso en ejecucion?
                ProviderDictionary.canProcessProviderException(guidempresa, ProviderProcess.Backup, guidProcess.ToString());
                // The ProviderDictionary registration on the line above runs before this task is
                // created. If another process already blocks the company, its exception skips the
                // task entirely and ends in one of the catch blocks.
                BackupStorage.BackupStorage backup = new BackupStorage.BackupStorage();
                // The task is built with new Task and started explicitly on the next line.
                // Exceptions thrown inside backupProcess are not seen by this method, because it
                // never waits on the task.
                Task t = new Task(() => backup.backupProcess(guidempresa, guidProcess.ToString(), backupName, backupFSD, backupFSO));
                t.Start();
                // The "Finaliza" trace is written as soon as the task has been started. It marks
                // the end of the request, not the end of the backup.
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Finaliza servicio para respaldar", "Trace", 2, 1, TraceEventType.Stop));
                // The success body contains only the process GUID and a type label. Clients use
                // GUIDPROCESS to follow the background backup.
                result = JsonConvert.SerializeObject(new { GUIDPROCESS = guidProcess.ToString(), type = "Backup company" });
            }
            catch (StorageException e)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + e.Message, "Trace", 0, 1, TraceEventType.Critical));
                result = JsonConvert.SerializeObject(e.details);
                // Writing the prefixed error text under guidProcess makes a failed start visible
                // to anyone polling that process id, even though no background task was created.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.Backup, guidProcess.ToString());
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                // ContentLength is the UTF-8 byte count, not the character count. For example,
                // "versión" has 7 characters but 8 bytes, so using the string length would cut the
                // body short.
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                // defaultException turns any unexpected error into the same StorageExceptionMsg
                // shape that StorageException carries in details. Clients therefore parse one
                // error format.
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.Backup, guidProcess.ToString());
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            // No status code is set on success, so the response keeps the WCF default of 200.
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Merge empresa
        /// </summary>
        /// <param name="guidempresa">Identificador de la empresa</param> 
        /// <param name="datatomerge">Datos del merge</param> 
        /// <returns>información del proceso</returns>
        public Stream MergeCompanies(string guidempresa, InputMergeCompanies datatomerge)
        {
            // guidProcess stays empty until merge returns. The merge id comes from the repository,
            // not from a locally generated GUID as in the other endpoints.
            string guidProcess = string.Empty;
            string result = string.Empty;
            // The start log is written outside the try block, so it is recorded even when
            // validation fails right after it.
            LoggerMessage<Storage>.loggerStart(MethodBase.GetCurrentMethod().Name, "Incia el servicio de MergeCompanies", this);
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                // init connectionstring
                this._connRepo.initConnStrCompany(guidempresa);
                Repository.MergeRepository repoM = new Repository.MergeRepository();
                // merge is called synchronously on the request thread. Whatever process id it
                // returns is sent back as GUID_PROCESS.
                guidProcess = repoM.merge(datatomerge);
                // retornamos el json con la información
                result = JsonConvert.SerializeObject(new { GUID_PROCESS = guidProcess });
            }
            catch (StorageException e)
            {
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
                result = JsonConvert.SerializeObject(e.details);
                // The failure is stored under the Merge process type, using the current value of
                // guidProcess.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.Merge, guidProcess);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.Merge, guidProcess);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            // The stop log is written only on the success path. Both catch blocks return before
            // reaching it.
            LoggerMessage<Storage>.loggerStop(MethodBase.GetCurrentMethod().Name, "Termina el servicio de MergeCompanies", this);
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Obtiene el tipo del respaldo
        /// </summary>
        /// <param name="guidempresa">Identificador de la empresa</param>
        /// <param name="backupname">Nombre del respaldo</param>
        /// <returns>Tipo del respaldo</returns>
        public Stream GetBackupType(string guidempresa, string backupname)
        {
            // This endpoint does no company GUID validation or connection string setup. The
            // repository receives the raw guidempresa.
            string result = string.Empty;

            try
            {
                // Backups live in a "respaldos" folder under the configured index location. For
                // example, indexLocationPath "C:\idx" gives "C:\idx\respaldos".
                string pathSearch = Path.Combine(_config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath"), "respaldos");
                // The ".zip" suffix is added only when missing, and the test is case-sensitive.
                // "copia" becomes "copia.zip", "copia.zip" stays the same, and "copia.ZIP" becomes
                // "copia.ZIP.zip". A null backupname throws here and is answered with 500.
                string fileName = backupname.EndsWith(".zip")? backupname : backupname+".zip";
                // The name is checked before any file access, so names like "..\x" that resolve
                // outside the backups folder are rejected with error 705.
                if (!isPathInsideFolder(pathSearch, fileName))
                    throw new StorageException("El nombre del respaldo es invalido", ADDERRORCODE.ERROR_705_STORAGE_SERVICE_INVALID_BACKUP_FILE_NAME);
                Repository.CompanyRepository companyRepo = new Repository.CompanyRepository(guidempresa);
                // The backup type is lower-cased before serialization. If getBackupType returns
                // null, ToLower throws and the general catch answers 500.
                result = JsonConvert.SerializeObject(new { backupType = companyRepo.getBackupType(pathSearch, fileName).ToLower(), type = "backupType" });
            }
            catch (StorageException e)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + e.Message, "Trace", 0, 1, TraceEventType.Critical));
                result = JsonConvert.SerializeObject(e.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Descomprime un respaldo de la empresa
        /// </summary>
        /// <param name="guidempresa">Identificador de la empresa</param>
        /// <param name="backupname">Nombre del respaldo</param>
        /// <returns>Guid del proceso de descompresión</returns>
        public Stream UnzipBackup(string guidempresa, string backupname)
        {
            string result = string.Empty;
            // The process GUID is created here, and the same value is passed to the background
            // unzip and returned as guidproceso.
            Guid guidProcess = Guid.NewGuid();
            // Validation, the connection string and the repository all use the lower-cased
            // company GUID.
            string guidCompanyLower = guidempresa.ToLower();

            try
            {
                // validamos que la opción del addguidempresa sea correcta
                ErrorHandlerService<Storage>.validGuidCompany(guidCompanyLower, MethodBase.GetCurrentMethod().Name, this);
                // Validation and the connection string both use the lower-cased id. For example,
                // "ABC-..." and "abc-..." resolve to the same company.
                this._connRepo.initConnStrCompany(guidCompanyLower);
                //obtenemos la ruta del folder de respaldos
                string pathRoot = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                string pathBackup = Path.Combine(pathRoot, "respaldos");
                //validamos la existencia del archivo
                string filename = backupname.EndsWith(".zip") ? backupname : backupname + ".zip";
                // Containment is checked before File.Exists, so no path outside the backups folder
                // is ever probed on disk.
                if (!isPathInsideFolder(pathBackup, filename))
                    throw new StorageException("El nombre del respaldo es invalido", ADDERRORCODE.ERROR_705_STORAGE_SERVICE_INVALID_BACKUP_FILE_NAME);
                // The existence test uses the same combined path that the containment check
                // approved.
                if (!File.Exists(Path.Combine(pathBackup, filename)))
                    ErrorHandlerService<Storage>.invalidContent(MethodBase.GetCurrentMethod().Name, this);

                // The repository is built with the lower-cased GUID. This matches the connection
                // string that was set up a few lines earlier.
                Repository.CompanyRepository repo = new Repository.CompanyRepository(guidCompanyLower);
                // Task.Factory.StartNew runs the unzip without waiting for it. The response goes
                // out immediately, and errors inside unzipBackup do not reach these catch blocks.
                Task.Factory.StartNew(() =>
                    repo.unzipBackup(pathBackup, filename, guidProcess.ToString()));
                // The key here is guidproceso, and it is a Guid value, not the GUIDPROCESS string
                // used by BackupCompany. Clients must read each endpoint's own field name.
                result = JsonConvert.SerializeObject(new { guidproceso = guidProcess, type = "Unzip backup" });
            }
            catch (StorageException e)
            {
                // Unlike backup and merge, unzip failures are only logged and returned. Nothing is
                // written to ProviderDictionary for this process.
                LoggerMessage<Storage>.loggerCritical(MethodBase.GetCurrentMethod().Name, e.Message, this);
                result = JsonConvert.SerializeObject(e.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Indica si el archivo queda dentro del folder indicado
        /// </summary>
        /// <param name="folder">Folder base</param>
        /// <param name="fileName">Nombre del archivo</param>
        /// <returns>TRUE: si la ruta resultante está dentro del folder</returns>
        private static bool isPathInsideFolder(string folder, string fileName)
        {
            // The base path is normalized and always ends with exactly one separator. Without it,
            // "C:\idx\respaldos" would also prefix-match "C:\idx\respaldos2\a.zip".
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, and Path.Combine returns fileName unchanged when
            // it is rooted. For example, folder "C:\idx\respaldos" with "..\a.zip" gives
            // "C:\idx\a.zip", and "D:\a.zip" stays "D:\a.zip".
            string fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
            // Both examples fail the prefix test against "C:\idx\respaldos\" and return false,
            // while "a.zip" gives "C:\idx\respaldos\a.zip" and returns true. The comparison
            // ignores case to match case-insensitive Windows paths.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Valida si el schema de la empresa está actualizado
        /// </summary>
        /// <param name="guidempresa">GUID de la empresa</param>
        /// <returns>TRUE: si el schema de la empresa está en la última versión</returns>
        public Stream ValidateSchemaCompany(string guidempresa)
        {
            string result = string.Empty;
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                this._connRepo.initConnStrCompany(guidempresa);
                Repository.Schema.SchemaRepository repo = new Repository.Schema.SchemaRepository(guidempresa);
                // isLastVersionSchemas is evaluated while the anonymous object is built. Its
                // exceptions therefore reach the same catch blocks as validation errors.
                result = JsonConvert.SerializeObject(new
                {
                    isUpdated = repo.isLastVersionSchemas(guidempresa),
                    type = "Schema"
                });
            }
            catch (StorageException e)
            {
                // Schema check failures are logged and returned without any ProviderDictionary
                // entry, because no process is started here.
                LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, e.Message, this);
                result = JsonConvert.SerializeObject(e.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                result = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Actualiza el schema de la empresa
        /// </summary>
        /// <param name="guidempresa">GUID de la empresa</param>
        /// <param name="data">Datos de la actualización</param>
        /// <returns>GUID del proceso</returns>
        public Stream UpdateSchemaCompany(string guidempresa, InputDataSchema data)
        {
            string result = string.Empty;
            // The process GUID is created before the try block so that a refused or failed update
            // can still be stored under it.
            string guidProcess = Guid.NewGuid().ToString();
            try
            {
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                this._connRepo.initConnStrCompany(guidempresa);
                Repository.Schema.SchemaRepository repo = new Repository.Schema.SchemaRepository(guidempresa);

                // The version check runs before the process is registered, so a refused update
                // never reserves the UpdateSchema slot. The same forceupdate flag is passed to
                // both the check and the update, keeping their decisions consistent.
                if (!repo.isPossibleUpdateSchemas(guidempresa, data.forceupdate))
                {
                    LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, "No es posible actualizar una versión mayor en una versión menor", this);
                    // Error 718 is built by hand here because this refusal has no ready-made
                    // StorageException. The catch below serializes this object as details.
                    var typeException = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.ERROR_718_STORAGE_SERVICE_INVALID_BIGGVERSION_SCHEMAS,
                        message = "No es posible actualizar una versión mayor en una versión menor",
                        cause = "No es posible actualizar una versión mayor en una versión menor",
                        clientMessage = "La empresa tiene una version mayor que la actual en el ADD",
                        type = StorageErrors.getDescription(AddErrorType.NOT_FOUND),
                        category = StorageErrors.getDescription(AddErrorCategory.STORAGE_SERVICE_RESTORE_COMPANY)
                    };
                    throw new StorageException("No es posible actualizar una versión mayor en una versión menor", typeException);
                }

                // Registration comes right before the background task. If registration throws, the
                // task is never started and the catch records the error under guidProcess.
                ProviderDictionary.canProcessProviderException(guidempresa, ProviderProcess.UpdateSchema, guidProcess);
                // updateSchemaDB runs without being awaited, so only failures before this point
                // are reported in the response.
                Task.Factory.StartNew(() => repo.updateSchemaDB(guidempresa, guidProcess, data.forceupdate));
                result = JsonConvert.SerializeObject(new { GUIDPROCESS = guidProcess, type = "Update Schema" });
            }
            catch (StorageException e)
            {
                LoggerMessage<Storage>.loggerError(MethodBase.GetCurrentMethod().Name, e.Message, this);
                // Both refusals and registration failures are written under the UpdateSchema type,
                // letting a poller of guidProcess see why no update ran.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.UpdateSchema, guidProcess);
                result = JsonConvert.SerializeObject(e.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                StorageExceptionMsg typeException = ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this);
                ProviderDictionary.setValueDictionaryProcess(guidempresa, "0|0|0|||" + e.Message, ProviderProcess.UpdateSchema, guidProcess);
                result = JsonConvert.SerializeObject(typeException);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        /// <summary>
        /// Migra la información de Lucene a SQL
        /// </summary>
        /// <param name="optionaldata">InOut: Define la entrada y salida</param>
        /// <returns>GUID del proceso</returns>
        public Stream MigrateData(InputDataMigrate optionaldata)
        {
            // msg is filled only on the rejected-route branch, where it becomes both the log text
            // and the error message.
            string result = string.Empty;
            string msg = string.Empty;
            // The index path is read before the try block and serves as the working folder when
            // the backup directory is not requested.
            string indexPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
            string guidProcess = Guid.NewGuid().ToString();
            // errorPrefix is the same "0|0|0|||" prefix that the other endpoints write inline, so
            // all process entries share one format.
            string errorPrefix = "0|0|0|||";
            try
            {
                // Two gates run before any migration work: the process registration for this GUID,
                // then an exclusive lock check for Migration on the company. If either one throws,
                // the migration does not start.
                ProviderDictionary.canProcessProviderException(optionaldata.guidempresa, ProviderProcess.Migration, guidProcess);
                ProviderLock.canProcessExclusive(optionaldata.guidempresa, ProviderProcess.Migration);

                // searchonbackupdirectory switches the working folder to the backups folder. For
                // example, "C:\idx" becomes "C:\idx\respaldos" when it is true and stays "C:\idx"
                // when it is false.
                string workingPath = optionaldata.searchonbackupdirectory ? Path.Combine(indexPath, "respaldos") : indexPath;

                //solo funciona de lucene a sql
                //si el usuario pone algun valor diferente, devuelve este error:
                if (optionaldata.fuente.ToLower().Equals("lucene") && optionaldata.destino.ToLower().Equals("sql"))
                {
                    // Only the lucene to sql route reaches this point, compared
                    // case-insensitively, so "Lucene"/"SQL" is accepted. No background task is
                    // created here, and the response is built after Migrate returns.
                    Migrador.Migrador migration = new Migrador.Migrador(optionaldata, workingPath, guidProcess, false);
                    migration.Migrate(guidProcess, optionaldata.searchonbackupdirectory);
                    result = JsonConvert.SerializeObject(new { GUIDPROCESS = guidProcess, type = "Migracion" });
                }
                else
                {
                    // Any other source and destination pair, such as "sql"/"lucene", lands here
                    // and is reported as error 712.
                    msg = string.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "El fuente o destino no estan definidos");
                    Logger.Write(new LogEntry(msg, "Trace", 1, 1, TraceEventType.Error, "Migracion"));
                    StorageExceptionMsg typeException = new StorageExceptionMsg()
                    {
                        code = ADDERRORCODE.ERROR_712_STORAGE_SERVICE_INVALID_MIGRATION,
                        message = msg,
                        cause = "El fuente o destino no estan definidos",
                        clientMessage = "El origen o destino son invalidos",
                        type = StorageErrors.getDescription(AddErrorType.NOT_FOUND),
                        category = StorageErrors.getDescription(AddErrorCategory.STORAGE_SERVICE_RESTORE_COMPANY)
                    };
                    throw new StorageException(msg, typeException);
                }
            }
            catch (StorageException e)
            {
                // Both catch blocks use optionaldata.guidempresa, so the failure entry goes to the
                // company named in the request body and not to a URL parameter.
                ProviderDictionary.setValueDictionaryProcess(optionaldata.guidempresa, errorPrefix + e.Message, ProviderProcess.Migration, guidProcess);
                result = JsonConvert.SerializeObject(e.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            catch (Exception e)
            {
                StorageExceptionMsg typeException = ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this);
                ProviderDictionary.setValueDictionaryProcess(optionaldata.guidempresa, errorPrefix + e.Message, ProviderProcess.Migration, guidProcess);
                result = JsonConvert.SerializeObject(typeException);
                // General exceptions in this method also answer 400, not 500.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
                return new MemoryStream(Encoding.UTF8.GetBytes(result));
            }
            // The success body carries GUIDPROCESS with the type label "Migracion", following the
            // same shape as the backup and schema-update responses.
            WebOperationContext.Current.OutgoingResponse.ContentType = this._contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }
    }
}
