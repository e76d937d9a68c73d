/*
 * Exposes three operations of the web storage service: cancelling a company's migration, reporting
 * a process's progress, and returning a migration log file. Each one validates its input through
 * ErrorHandlerService, does its work through the process dictionary, locks and stored-procedure
 * helpers, and returns a Stream holding the response body. Failures become a JSON body with status
 * 400 for StorageException and 500 otherwise. CancelMigrate and GetPercentage are linked through
 * the process dictionary: error text that CancelMigrate stores in an entry's last pipe field is
 * later thrown by GetPercentage for the same guid.
 */
using DigitalStorage.SQL.QM;
using IStorageRestService;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Xml.Serialization;
using AllaZa.CommonDC;
using AllaZa.CommonDC.ErrorHandling;
using AllaZa.Repository;
using SaciReferences.ConfigurationServices;
using Newtonsoft.Json;
using SaciLog;
using Migrador;
using Migrador.Helper;
using System.Web;
using System.Security.Authentication;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Dynamic;
using DSLCommon;
using DSLCommon.semaphore;
using AllaZa.Repository.Parameters;
using MergeContentManager;
using DSLCommon.ErrorHandling;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace AllaZa
{
    public partial class Storage : IWebApiConfig
    {

        public Stream CancelMigrate(string guidempresa, string guidprocess)
        {
            string json = string.Empty;
            string action = "SQL";
            string validProcess = "0|0|0|||";
            // Fresh id for this cancel request itself, used as its own dictionary key so it is
            // tracked apart from the migration guid being cancelled.
            Guid process = Guid.NewGuid();
            string guidProcessReview = string.Empty;
            bool exclusive = false;
            try
            {
                string indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                string aliasCompany = string.Format("{0}_{1}",guidempresa,action);
                string indexPath = Path.Combine(indexLocationPath, aliasCompany);
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                ErrorHandlerService<Storage>.validGuid(guidprocess, MethodBase.GetCurrentMethod().Name, this);
                // The migration entry is set to the plain template before any lock is taken, so it
                // is overwritten even if a later step fails.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess, ProviderProcess.migration, guidprocess);
                ProviderLock.setProcessMigrate(guidempresa);
                // An empty string from getInternalGuidProcess means no update-data process is
                // registered for the company, and nothing is written for it.
                guidProcessReview = ProviderDictionary.getInternalGuidProcess(guidempresa, ProviderProcess.updateData);
                if (!guidProcessReview.Equals(string.Empty))
                {
                    ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess, ProviderProcess.updateData, guidProcessReview);    
                }
                // Same handling for a content-restore process of the company.
                guidProcessReview =
                    ProviderDictionary.getInternalGuidProcess(guidempresa, ProviderProcess.restoreContent);
                if (!guidProcessReview.Equals(string.Empty))
                {
                    ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess,
                        ProviderProcess.restoreContent, guidProcessReview);
                }
                // The cancel is registered under its own guid with ProviderADD.validate before the
                // exclusive check on the next line.
                ProviderDictionary.canProcessProviderException(guidempresa, ProviderProcess.cancelMigrate,
                    process.ToString(), ProviderADD.validate, null);
                ProviderLock.canProcessExclusive(guidempresa, ProviderProcess.cancelMigrate);
                // Set only after canProcessExclusive returns, so if that call throws, the catch
                // blocks release nothing.
                exclusive = true;
                Migrador.Migrador migrator = new Migrador.Migrador();
                // A false result is passed to invalidParameter with its last argument false.
                bool response = migrator.cancelMigrate(guidempresa, guidprocess);
                if (!response)
                {
                    ErrorHandlerService<Storage>.invalidParameter(MethodBase.GetCurrentMethod().Name, this, false);
                }
                // On success, the cancel's entry is reset to the template, the exclusive lock is
                // released, and the migration's cancellation flag is removed, in that order.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess, ProviderProcess.cancelMigrate, process.ToString());
                ProviderLock.setExclusiveProcess(guidempresa, ProviderProcess.cancelMigrate);
                CancellationHelper.removeCancellation(guidprocess);
                // Serialized with restore_response carrying the value returned by cancelMigrate.
                json = JsonConvert.SerializeObject(new
                {
                    restore_response = response,
                    response_Message = "migracion cancelada",
                });

            }
            catch (StorageException exception)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + exception.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage"));
                // The error text is appended after the template's final pipe, so it becomes the
                // last field. It is written to both the cancel and the migration entries, so
                // GetPercentage on either guid can raise it.
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess + "Error al cancelar la migracion", ProviderProcess.cancelMigrate, process.ToString());
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess + "Error al cancelar la migracion", ProviderProcess.migration, guidprocess);
                // A lock taken by this call is released and its flag removed, as on success.
                if (exclusive)
                {
                    ProviderLock.setExclusiveProcess(guidempresa, ProviderProcess.cancelMigrate);
                    CancellationHelper.removeCancellation(guidprocess);
                }
                json = JsonConvert.SerializeObject(exception.details);
                // StorageException is treated as a client error and its details object is returned
                // as the body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped by defaultException and returned with status 500;
                // unlike the branch above, it is not logged here.
                var exception = ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess + "Error al cancelar la migracion", ProviderProcess.cancelMigrate, process.ToString());
                ProviderDictionary.setValueDictionaryProcess(guidempresa, validProcess + "Error al cancelar la migracion", ProviderProcess.migration, guidprocess);
                if (exclusive)
                {
                    ProviderLock.setExclusiveProcess(guidempresa, ProviderProcess.cancelMigrate);
                    CancellationHelper.removeCancellation(guidprocess);
                }
                json = JsonConvert.SerializeObject(exception);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
                return new MemoryStream(Encoding.UTF8.GetBytes(json));
            }
            // No status code is set on the success path, so the response keeps its default.
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));

        }

        public Stream GetPercentage(string guidprocess)
        {
            string items = string.Empty;
            try
            {
                // Only the process guid is checked; no company is involved in this lookup.
                ErrorHandlerService<Storage>.validGuid(guidprocess, MethodBase.GetCurrentMethod().Name, this);
                var storedProc = new StoredProcOperations("");
                string status="";
                // Returns a dynamic row whose members are probed below with isPropertyExist before
                // use.
                dynamic result = storedProc.GetProcessMonitorInt(guidprocess);
                string statusDictionary = ProviderDictionary.getStatusDictionaryProcess();
                // A dictionary holding only ";" counts as empty. Splitting "" gives one empty
                // element, which cannot contain the guid, so value stays null.
                string statusDictionaryList = statusDictionary.Equals(";") ? "" : statusDictionary;
                string[] statusDictionaryArray = statusDictionaryList.Split(';');
                // Picks the first ';'-separated entry that contains the guid anywhere in its text,
                // not only in a specific field.
                string value = statusDictionaryArray.Where(x => x.Contains(guidprocess)).FirstOrDefault();
                // A missing entry yields an empty array, so the seven-field check below fails and
                // progress is read normally.
                string[] output = value?.Split('|') ?? new string[0];
                // An entry of exactly seven pipe fields with a non-empty last field is treated as
                // a recorded failure. For example, "a|b|c|d|e|f|Failed" throws "Failed", which
                // reaches the generic 500 branch.
                if(output.Length == 7 && !output[6].Equals(""))
                {
                    throw new Exception(output[6]);
                }
                // Each missing member falls back to "" or 0, so a process the monitor does not
                // know returns zeros instead of failing.
                status = storedProc.isPropertyExist(result, "status") ? result.status : "";
                // The percentage text is derived from the status string by getActionPercentage,
                // not from the numeric progress.
                string percentage =storedProc.getActionPercentage(status);
                dynamic progress = storedProc.isPropertyExist(result, "progress") ? result.progress : 0;
                dynamic processFilesAux = storedProc.isPropertyExist(result, "processFiles") ? result.processFiles : 0;
                dynamic countRegisters = storedProc.isPropertyExist(result, "countFiles") ? result.countFiles : 0;
                // The anonymous object takes its JSON key names from the local variable names, so
                // renaming any of these four variables changes the response contract.
                items = JsonConvert.SerializeObject(new { progress, processFilesAux, countRegisters, percentage });
            }
            catch (Exception ex)
            {
                // Only StorageException is logged in this catch, and it is answered with status
                // 400.
                if (ex is StorageException)
                {
                    Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + ex.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage"));
                    items = JsonConvert.SerializeObject(((StorageException)ex).details);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                }
                else if (ex is SqlException &&
                        (((SqlException)ex).Number == -2147217871 ||
                        ((SqlException)ex).Number == -1 ||
                        ((SqlException)ex).Number == -2 ||
                        ((SqlException)ex).Number == 2 ||
                        ((SqlException)ex).Number == 11 ||
                        ((SqlException)ex).Number == 53 ||
                        ((SqlException)ex).Number == 233 ||
                        ((SqlException)ex).Number == 1205))
                {
                    // Only the SqlException numbers listed above go through the SQL-specific error
                    // body. Any other SqlException falls to defaultException; both branches return
                    // status 500.
                    items = JsonConvert.SerializeObject(
                        ErrorHandlerService<Storage>.SqlException(MethodBase.GetCurrentMethod().Name, ex.Message,
                            this));
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                }
                else
                {
                    items = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, ex.Message, this));
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                }
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(items);
                return new MemoryStream(Encoding.UTF8.GetBytes(items));
            }
            WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
            WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(items);
            return new MemoryStream(Encoding.UTF8.GetBytes(items));
        }

        public Stream GetProcessLog(string guidempresa, string processtype, string razonsocial, string version)
        {
            // Logged at start, before any validation runs.
            Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Inicia el servicio para recuperar el log del migrador", "Trace", 2, 1, TraceEventType.Start, "Storage"));
            var json = string.Empty;
            string items = string.Empty;
            try
            {
                // Fails unless processtype parses into ProcessType. The parsed value is used only
                // for createJsonDuplicate; getMigratorLog receives the raw string.
                ErrorHandlerService<Storage>.invalidEnum<ProcessType>(processtype, MethodBase.GetCurrentMethod().Name, this, out var processTypeEnum);
                ErrorHandlerService<Storage>.validGuidCompany(guidempresa, MethodBase.GetCurrentMethod().Name, this);
                // Runs before StoredProcOperations and ReferenceRepository are created for the
                // same company guid.
                _connRepo.initConnStrCompany(guidempresa);
                string indexLocationPath = _config.GetValue("DigitalStorage", "AppSettings", "indexLocationPath");
                OutputMigratorLog resultLog = new OutputMigratorLog();
                IncomingWebRequestContext requestReference = WebOperationContext.Current.IncomingRequest;
                _storedProcOps = new StoredProcOperations(guidempresa);
                ReferenceRepository reference = new ReferenceRepository(guidempresa);
                // The index copy created here is deleted at the deleteIndexBackup call only when
                // the method reaches that line. An early return or exception leaves the copy in
                // place.
                reference.createJsonDuplicate(processTypeEnum, indexLocationPath);
                string logName = string.Empty;
                resultLog = _storedProcOps.getMigratorLog(processtype, guidempresa);
                // No log record means status 204 and a null stream, not an error body.
                if (resultLog == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = "No se encontraron registros";
                    return null;
                }
                resultLog.indice = guidempresa;
                resultLog.applicativeVersion = version;
                resultLog.aliasCompany = razonsocial;
                // A request without an ApplicationType header yields null here, and calling
                // ToString on it throws, which ends in the generic 500 path.
                resultLog.applicative = requestReference.Headers["ApplicationType"].ToString();
                // A name already stored with the record is reused, so repeated calls serve the
                // same file without writing it again.
                if (!string.IsNullOrWhiteSpace(resultLog.logName))
                {
                    logName = resultLog.logName;
                }
                else
                {
                    var date = Convert.ToDateTime(resultLog.fechaInicio);
                    // Builds the base name from the RFC, the company guid and the start time in
                    // yyyyMMddTHH-mm-ss form, for example "RFC_guid_" followed by that timestamp.
                    logName = resultLog.rfc + "_" + guidempresa + "_" + date.ToString("yyyyMMddTHH-mm-ss");
                    var write = new WriteLog(logName, processtype);
                    // migration writes the file and returns the path actually used, which replaces
                    // the base name built above.
                    logName = write.migration(resultLog);
                    // The process log rows are cleared only after the name is saved with
                    // setLogName. If saving fails, the rows stay, and a later call that finds no
                    // stored name writes the file again.
                    if (!string.IsNullOrWhiteSpace(logName)
                    && _storedProcOps.setLogName(logName, resultLog.idProcess))
                    {
                        _storedProcOps.clearProcessLog(resultLog.idProcess);
                    }
                }
                // Covers both a stored name whose file is gone and a failed write, reported with
                // status 500.
                if (!File.Exists(logName))
                {
                    throw new Exception("Hubo un error en la generación de la bitacora, volver a intentar");
                }
                _storedProcOps.deleteIndexBackup(guidempresa, indexLocationPath);
                // The whole file is read into memory, and the same text is used for ContentLength
                // and for the returned stream.
                json = File.ReadAllText(logName);
                // The attachment filename is logName exactly as stored or returned by migration.
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition", "attachment; filename=" + logName);
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain; charset=utf-8;";
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(json);
            }
            catch (StorageException exception)
            {
                Logger.Write(new LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + exception.Message, "Trace", 0, 1, TraceEventType.Critical, "Storage"));
                items = JsonConvert.SerializeObject(exception.details);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(items);
                return new MemoryStream(Encoding.UTF8.GetBytes(items));
            }
            catch (Exception e)
            {
                items = JsonConvert.SerializeObject(ErrorHandlerService<Storage>.defaultException(MethodBase.GetCurrentMethod().Name, e.Message, this));
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.ContentType = _contentTypeJson;
                WebOperationContext.Current.OutgoingResponse.ContentLength = Encoding.UTF8.GetByteCount(items);
                return new MemoryStream(Encoding.UTF8.GetBytes(items));
            }
            // The success path returns the log text as UTF-8 bytes, matching the ContentLength set
            // above.
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }
    }
}
