// Stand-in for the DSLCommon library: the in-memory registry of running processes and locks per company.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DSLCommon.ErrorHandling;
using DSLCommon.semaphore.Entities;

namespace DSLCommon.semaphore
{
    /// <summary>
    /// Spellings that name the same process share one value.
    /// </summary>
    public enum ProviderProcess
    {
        [Description("Respaldo de empresa")]
        Backup = 1,
        [Description("Restauración de empresa")]
        RESTORE = 2,
        [Description("Merge de empresas")]
        Merge = 3,
        [Description("Migración")]
        Migration = 4,
        [Description("Migración")]
        migration = Migration,
        [Description("Cancelación de migración")]
        cancelMigrate = 5,
        [Description("Actualización de datos")]
        updateData = 6,
        [Description("Restauración de contenido")]
        restoreContent = 7,
        [Description("Actualización de esquemas")]
        UpdateSchema = 8,
        [Description("Actualización de esquemas")]
        UpdateSchemas = UpdateSchema,
        [Description("Mantenimiento de base de datos")]
        TunningDBProgress = 9
    }

    public enum ProviderADD
    {
        AgregaDocumento,
        Merge,
        validate
    }

    /// <summary>
    /// One entry per process run: its value is the "a|b|c|d|e|error" status that pollers read.
    /// A run is registered by canProcessProviderException and ends with the first value that is
    /// final (see isFinal); its entry stays readable afterwards.
    /// </summary>
    public static class ProviderDictionary
    {
        private class Entry
        {
            public string guidCompany;
            public ProviderProcess process;
            public string guidProcess;
            public string value = string.Empty;
            public bool running;
        }

        internal static readonly object sync = new object();
        private static readonly List<Entry> entries = new List<Entry>();

        public static void setValueDictionaryProcess(string guidCompany, string value, ProviderProcess process, string guidProcess)
        {
            lock (sync)
            {
                Entry entry = find(process, guidProcess);
                if (entry == null)
                {
                    entry = new Entry { guidCompany = guidCompany, process = process, guidProcess = guidProcess ?? string.Empty };
                    entries.Add(entry);
                }
                entry.value = value ?? string.Empty;
                if (isFinal(entry.value))
                {
                    entry.running = false;
                }
            }
        }

        /// <summary>
        /// Registers the run, or throws when the company already runs the same process under
        /// another id. The ADD operation and its data do not change the check.
        /// </summary>
        public static void canProcessProviderException(string guidCompany, ProviderProcess process, string guidProcess, ProviderADD add = ProviderADD.validate, object data = null)
        {
            lock (sync)
            {
                string running = getInternalGuidProcess(guidCompany, process);
                if (running != string.Empty && running != guidProcess)
                {
                    string message = string.Format("Ya existe un proceso de {0} en ejecución para la empresa {1}", Util.describe(process), guidCompany);
                    throw new StorageException(message, new StorageExceptionMsg
                    {
                        code = ADDERRORCODE.BadInput,
                        message = message,
                        cause = message,
                        clientMessage = "Existe un proceso en ejecución para la empresa",
                        type = StorageErrors.getDescription(AddErrorType.BADREQUEST),
                        category = StorageErrors.getDescription(AddErrorCategory.BUSINESSERROR)
                    });
                }
                Entry entry = find(process, guidProcess);
                if (entry == null)
                {
                    entry = new Entry { process = process, guidProcess = guidProcess };
                    entries.Add(entry);
                }
                entry.guidCompany = guidCompany;
                entry.value = string.Empty;
                entry.running = true;
            }
        }

        /// <summary>
        /// "&lt;guidProcess&gt;|&lt;value&gt;" of every entry, joined by ";" ("" when there is none).
        /// </summary>
        public static string getStatusDictionaryProcess()
        {
            lock (sync)
            {
                return string.Join(";", entries.Select(e => e.guidProcess + "|" + e.value));
            }
        }

        /// <summary>
        /// The id of the company's running run of that process, or "".
        /// </summary>
        public static string getInternalGuidProcess(string guidCompany, ProviderProcess process)
        {
            lock (sync)
            {
                Entry entry = entries.LastOrDefault(e => e.running && e.process == process
                    && string.Equals(e.guidCompany, guidCompany, StringComparison.OrdinalIgnoreCase));
                return entry == null ? string.Empty : entry.guidProcess;
            }
        }

        public static ExclusiveProcessEntity getExclusiveProcess(string guidCompany)
        {
            return ProviderLock.heldLock(guidCompany);
        }

        internal static bool isRunning(string guidProcess)
        {
            lock (sync)
            {
                return entries.Any(e => e.running && e.guidProcess == guidProcess);
            }
        }

        private static Entry find(ProviderProcess process, string guidProcess)
        {
            return entries.LastOrDefault(e => e.process == process && e.guidProcess == (guidProcess ?? string.Empty));
        }

        /// <summary>
        /// The code writes "0|0|0|||" when a run ends and appends the error text when it fails. A
        /// value is final when it carries an error text (last field), when its leading fields are
        /// all "0", or when one of them reaches "100"; other values report progress.
        /// </summary>
        private static bool isFinal(string value)
        {
            string[] fields = value.Split('|');
            string[] leading = fields.Take(Math.Min(3, fields.Length - 1)).ToArray();
            return fields[fields.Length - 1].Trim().Length > 0
                || leading.All(f => f.Trim() == "0")
                || leading.Any(f => f.Trim() == "100");
        }
    }

    /// <summary>
    /// One exclusive lock per company. A lock is in force while the run that took it is running.
    /// </summary>
    public static class ProviderLock
    {
        private static readonly Dictionary<string, ExclusiveProcessEntity> locks =
            new Dictionary<string, ExclusiveProcessEntity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the company's lock for the process, or throws when another process holds it. A
        /// cancelation may take the lock of the migration it cancels.
        /// </summary>
        public static void canProcessExclusive(string guidCompany, ProviderProcess process)
        {
            lock (ProviderDictionary.sync)
            {
                ExclusiveProcessEntity held = heldLock(guidCompany);
                bool cancelsMigration = process == ProviderProcess.cancelMigrate && held != null
                    && held.processId == ((int)ProviderProcess.Migration).ToString();
                if (held != null && held.processId != ((int)process).ToString() && !cancelsMigration)
                {
                    string message = string.Format("La empresa {0} tiene en ejecución el proceso exclusivo {1}", guidCompany, held.description);
                    throw new StorageException(message, new StorageExceptionMsg
                    {
                        code = ADDERRORCODE.BadInput,
                        message = message,
                        cause = message,
                        clientMessage = "La empresa tiene un proceso exclusivo en ejecución",
                        type = StorageErrors.getDescription(AddErrorType.BADREQUEST),
                        category = StorageErrors.getDescription(AddErrorCategory.BUSINESSERROR)
                    });
                }
                locks[guidCompany] = entity(guidCompany, process);
            }
        }

        /// <summary>
        /// Gives the company's lock to its running migration.
        /// </summary>
        public static void setProcessMigrate(string guidCompany)
        {
            lock (ProviderDictionary.sync)
            {
                locks[guidCompany] = entity(guidCompany, ProviderProcess.Migration);
            }
        }

        /// <summary>
        /// Releases the company's lock when that process holds it.
        /// </summary>
        public static void setExclusiveProcess(string guidCompany, ProviderProcess process)
        {
            lock (ProviderDictionary.sync)
            {
                ExclusiveProcessEntity held;
                if (locks.TryGetValue(guidCompany, out held) && held.processId == ((int)process).ToString())
                {
                    locks.Remove(guidCompany);
                }
            }
        }

        internal static ExclusiveProcessEntity heldLock(string guidCompany)
        {
            lock (ProviderDictionary.sync)
            {
                ExclusiveProcessEntity held;
                if (guidCompany != null && locks.TryGetValue(guidCompany, out held) && ProviderDictionary.isRunning(held.guidProcess))
                {
                    return held;
                }
                return null;
            }
        }

        private static ExclusiveProcessEntity entity(string guidCompany, ProviderProcess process)
        {
            return new ExclusiveProcessEntity
            {
                guidProcess = ProviderDictionary.getInternalGuidProcess(guidCompany, process),
                processId = ((int)process).ToString(),
                process = process.ToString(),
                description = Util.describe(process)
            };
        }
    }
}

namespace DSLCommon.semaphore.Entities
{
    public class ExclusiveProcessEntity
    {
        public string guidProcess { get; set; }
        public string processId { get; set; }
        public string process { get; set; }
        public string description { get; set; }
    }
}
