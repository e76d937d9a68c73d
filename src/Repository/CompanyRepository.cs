/*
 * Manages one company's data stores, identified by the GUID given to the constructor, through
 * stored procedures whose names mostly come from app settings. CreateCompany registers the company
 * in DB_Directory and runs a schema procedure on MASTER, then applies a table template to four
 * per-company databases. The read methods turn result rows into output objects. The backup methods
 * open a zip, either to read its storage type or to extract it into a per-company folder while
 * reporting progress to a process monitor. Every database call reuses the shared _spName and
 * spParams members, so each method sets both again right before it executes.
 */
using DSLCommon;
using DSLCommon.ErrorHandling;
using DSLCommon.Parameters;
using AllaZa.Repository.Parameters;
using Newtonsoft.Json;
using SaciLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Configuration;

namespace AllaZa.Repository
{
    public class CompanyRepository : RepositoryBase
    {
        /// <summary>
        /// Holds the name of the stored procedure about to run. It is overwritten by every public
        /// method and by updateProgress and deleteProcessControl, so its value only means something
        /// just before a call.
        /// </summary>
        string _spName;

        /// <summary>
        /// Company GUID used in derived database names, stored procedure parameters and backup
        /// folder paths.
        /// </summary>
        string _guidEmpresa;

        /// <summary>
        /// _spName starts empty; each operation sets it before use.
        /// </summary>
        public CompanyRepository(string GuidEmpresa) : base(GuidEmpresa)
        {
            _spName = String.Empty;
            _guidEmpresa = GuidEmpresa;
        }

        public void CreateCompany(InputDataCompany dataempresa)
        {
            try
            {

                var objCompany = new
                {
                    version = dataempresa.version,
                    nombreEmpresa = dataempresa.nombreempresa,
                    alias = dataempresa.alias,
                    rfc = dataempresa.rfc
                };

                // Database names are derived from the GUID; for GUID abc this gives
                // document_abc_metadata, document_abc_content, other_abc_metadata and
                // other_abc_content. The same strings go into the directory record and later into
                // tablesConstruction, so both must keep this format.
                string paramDBDocumentMetadata = string.Format("document_{0}_metadata", _guidEmpresa);
                string paramDBDocumentContent = string.Format("document_{0}_content", _guidEmpresa);
                string paramDBOtherMetadata = String.Format("other_{0}_metadata", _guidEmpresa);
                string paramDBOtherContent = String.Format("other_{0}_content", _guidEmpresa);

                // The directory record is written first, with UTC timestamps, PRIVATE
                // accessibility and an empty company path.
                _spName = ConfigurationManager.AppSettings["IndexMetadata.Ins"];

                spParams = new List<IDataParameter>
                {
                    new SqlParameter("@GuidCompany", _guidEmpresa),
                    new SqlParameter("@Version", objCompany.version),
                    new SqlParameter("@NombreEmpresa", objCompany.nombreEmpresa),
                    new SqlParameter("@DB_DocumentsMetadata", paramDBDocumentMetadata),
                    new SqlParameter("@DB_DocumentsContent", paramDBDocumentContent),
                    new SqlParameter("@DB_OthersMetadata", paramDBOtherMetadata),
                    new SqlParameter("@DB_OthersContent", paramDBOtherContent),
                    new SqlParameter("@Syncronized", DateTime.Now.ToUniversalTime()),
                    new SqlParameter("@Accesibility", "PRIVATE"),
                    new SqlParameter("@TimeStamp", DateTime.Now.ToUniversalTime()),
                    new SqlParameter("@Alias", objCompany.alias),
                    new SqlParameter("@RFC", objCompany.rfc),
                    new SqlParameter("@CompanyPath", string.Empty)
                };

                dataContext.ExecuteStoredProc(_spName, spParams, "DB_Directory");

                _spName = ConfigurationManager.AppSettings["StoredProcCreateSchema"];
                // A missing key makes ToString throw NullReferenceException, and a non-numeric
                // value makes Convert.ToInt32 throw FormatException; either one is logged and
                // rethrown by the catch below.
                var maxSizeDBMB = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeDB"].ToString());
                var maxSizeLogDB = Convert.ToInt32(ConfigurationManager.AppSettings["MaxSizeLogDB"].ToString());

                spParams = new List<IDataParameter>
                        {
                            new SqlParameter("@GuidCompany", _guidEmpresa),
                            new SqlParameter("@MaxSizeDBMB", maxSizeDBMB),
                            new SqlParameter("@MaxSizeLogDB",maxSizeLogDB)
                        };

                // The schema procedure runs against MASTER rather than DB_Directory, and the table
                // templates are applied only after it returns.
                dataContext.ExecuteStoredProc(_spName, spParams, "MASTER");

                //metadata document
                tablesConstruction(paramDBDocumentMetadata, "DocumentMetadata");
                // Content databases get the Content template and metadata databases get
                // DocumentMetadata, whichever prefix they carry.
                tablesConstruction(paramDBDocumentContent, "Content");
                tablesConstruction(paramDBOtherContent, "Content");
                tablesConstruction(paramDBOtherMetadata, "DocumentMetadata");

            }
            catch (Exception ex)
            {
                // The error is logged with the method name and then rethrown. Steps that already
                // finished, such as the directory insert, are not undone here.
                Logger.Write(new LogEntry(String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, ex.Message), "Trace", 0, 1, TraceEventType.Error, "DataContext", null));
                throw;
            }
        }

        /// <summary>
        /// Eliminar company
        /// </summary>
        /// <returns></returns>
        public void DeleteCompany()
        {
            // Removes the company's entry by GUID through the procedure configured under
            // Index.Delete, against DB_Directory.
            _spName = ConfigurationManager.AppSettings["Index.Delete"];

            spParams = new List<IDataParameter>
            {
                new SqlParameter("@GuidCompany", _guidEmpresa)
            };

            dataContext.ExecuteStoredProc(_spName, spParams, "DB_Directory");
        }

        /// <summary>
        /// funcion obtenemos la informacion de la compania
        /// </summary>
        /// <returns></returns>
        public OutputDataCompany getCompanyInfo()
        {

            var companyOut = new OutputDataCompany();

            _spName = ConfigurationManager.AppSettings["CompanyInfo"];


            // @ExistData is always sent as 0.
            spParams = new List<IDataParameter>
            {
                new SqlParameter("@pGuid",_guidEmpresa),
                new SqlParameter("@ExistData", int.Parse("0"))
            };

            var dtResults = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");

            // Each row overwrites every field, so the last row wins. With no rows, the returned
            // object keeps its default field values.
            foreach (DataRow row in dtResults.Rows)
            {
                companyOut.guidCompany = row["GuidCompany"].ToString();
                companyOut.nombreEmpresa = row["NombreEmpresa"].ToString();
                companyOut.alias = row["Alias"].ToString();
                companyOut.rfc = row["RFC"].ToString();
                companyOut.version = row["Version"].ToString();
                companyOut.dbDocumentMetadata = row["DB_DocumentsMetadata"].ToString();
                companyOut.dbDocumentContent = row["DB_DocumentsContent"].ToString();
                companyOut.dbOtherMetadata = row["DB_OthersMetadata"].ToString();
                companyOut.dbOtherContent = row["DB_OthersContent"].ToString();
                companyOut.timeStamp = row["TimeStamp"].ToString();
            }

            return companyOut;
        }

        /// <summary>
        /// función obtenemos la información del storage
        /// </summary>
        /// <returns></returns>
        public OutputDataStorage getStorageInfo()
        {

            OutputDataStorage datosOut = new OutputDataStorage();
            datosOut.dbSizes = new List<object>();

            // The result mixes company-level columns, repeated on each row, with one row per
            // database and its size.
            _spName = ConfigurationManager.AppSettings["spGetDatabaseInfo"];


            spParams = new List<IDataParameter>
            {
                new SqlParameter("@GuidCompany",_guidEmpresa)
            };

            var dtDatabase = dataContext.ExecuteStoredProcWithResults(_spName, spParams, "DB_Directory");

            datosOut.guidCompany = _guidEmpresa;
            // Version, provider version and last update are read from the first row only. With an
            // empty result they stay unset, but guidCompany is still filled.
            if (dtDatabase.Rows.Count > 0)
            {
                datosOut.addVersion = dtDatabase.Rows[0]["Version"].ToString();
                datosOut.providerVersion = dtDatabase.Rows[0]["ProductVersion"].ToString();
                datosOut.lastEngineUpdate = dtDatabase.Rows[0]["LastUpdate"].ToString();
            }


            foreach (DataRow row in dtDatabase.Rows)
            {
                string database = row["DataBase"].ToString();

                // Rows with an empty DataBase column are skipped. Each other row adds an anonymous
                // object with DataBase and Size, both as strings.
                if (!database.Equals(string.Empty))
                {
                    dynamic dbSizeInfo = new
                    {
                        DataBase = database,
                        Size = row["Size"].ToString()
                    };

                    datosOut.dbSizes.Add(dbSizeInfo);
                }
            }

            return datosOut;
        }


        /// <summary>
        /// Funcion que obtiene el tipo de backup del archivo json dentro del zip segun el company.
        /// </summary>
        /// <param name="pathBackup"></param>
        /// <param name="backupName"></param>
        /// <returns></returns>
        public string getBackupType(string pathBackup, string backupName)
        {
            // Defaults to Lucene when the zip has no .json entry or the control document has no
            // StorageType.
            string res = "Lucene";
            string controlDocumentName = "controlDocument.json";
            string pathCompanyFolder = Path.Combine(pathBackup, _guidEmpresa);

            string pathzipFile = Path.Combine(pathBackup, backupName);
            string pathFile = Path.Combine(pathCompanyFolder, controlDocumentName);

            try
            {

                using (ZipArchive archive = ZipFile.OpenRead(pathzipFile))
                {
                    // Matches any entry whose full path contains .json. Entries are extracted flat
                    // by file name into the company folder. Extraction does not overwrite, so two
                    // entries with the same name in different zip folders throw, and the method
                    // returns null.
                    IEnumerable<ZipArchiveEntry> filesTmp = archive.Entries.Where(p => p.FullName.Contains(".json"));

                    if (filesTmp.Count() > 0)
                    {

                        if (!Directory.Exists(pathCompanyFolder))
                        {
                            Directory.CreateDirectory(pathCompanyFolder);
                        }

                        foreach (ZipArchiveEntry file in filesTmp)
                        {
                            file.ExtractToFile(Path.Combine(pathCompanyFolder, file.Name));
                        }

                        // Reads controlDocument.json from the extraction folder. If that file is
                        // missing or does not parse, the exception path returns null instead of a
                        // type.
                        var jsonFileContent = JsonConvert.DeserializeObject<dynamic>(getContentFile(pathFile));

                        res = (jsonFileContent.StorageType != null) ? (string)jsonFileContent.StorageType : "Lucene";
                    }

                    // The temporary extraction folder is removed before returning, on both the
                    // success and the failure path.
                    deleteFolder(pathCompanyFolder);
                    return res;
                }
            }
            catch (Exception ex)
            {
                deleteFolder(pathCompanyFolder);
                LoggerMessage<CompanyRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                // Callers get null on any failure: a missing zip, a bad archive or a bad control
                // document.
                return null;
            }
        }

        /// <summary>
        /// Funcion para descomprimir un backup 
        /// </summary>
        /// <param name="pathBackup"></param>
        /// <param name="backupName"></param>
        /// <param name="guidProcess"></param>
        public void unzipBackup(string pathBackup, string backupName, string guidProcess)
        {
            // Extraction goes into pathBackup/<GUID>, and any earlier contents of that folder are
            // deleted first.
            string pathCompanyFolder = Path.Combine(pathBackup, _guidEmpresa);
            string pathzipFile = Path.Combine(pathBackup, backupName);
            string pathFolderDocumentos = Path.Combine(pathCompanyFolder, "docs");

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(pathzipFile))
                {
                    //Obtenemos todos lsa files
                    IEnumerable<ZipArchiveEntry> filesTmp = archive.Entries.Where(x => !x.Name.Equals(""));

                    //Borramos el control del proceso realizado si se re ejecuta este proceso
                    deleteProcessControl();

                    //Eliminamos el folder si existiera y lo tenemos que volver a crear
                    if (Directory.Exists(pathCompanyFolder))
                        Directory.Delete(pathCompanyFolder, true);
                    // The folder is recreated even for an empty archive, but the docs folder and
                    // the final progress update only happen when the archive has entries.
                    Directory.CreateDirectory(pathCompanyFolder);

                    if (filesTmp.Count() > 0)
                    {
                        int ind = 1;
                        foreach (ZipArchiveEntry file in filesTmp)
                        {
                            // The zip's first folder level is removed when it is a GUID. For
                            // example, <guid>/docs/a.pdf is written to <company
                            // folder>/docs/a.pdf, and an entry whose folder is only the GUID goes
                            // into the company folder root.
                            string folder = Path.GetDirectoryName(file.FullName);

                            string folderCompany = replaceGUID(folder);

                            string pathCreateDir = pathCompanyFolder;

                            if (!folderCompany.Equals(""))
                            {
                                pathCreateDir = Path.Combine(pathCompanyFolder, folderCompany);
                            }

                            string pathDestinationFile = Path.Combine(pathCreateDir, file.Name);

                            // An entry whose resolved destination falls outside the company
                            // folder, for example through .. segments, is neither created nor
                            // extracted, but it still counts toward progress.
                            if (isInsideFolder(pathCompanyFolder, pathDestinationFile))
                            {
                                if (!folderCompany.Equals("") && !Directory.Exists(pathCreateDir))
                                {
                                    Directory.CreateDirectory(pathCreateDir);
                                }

                                if (!file.Name.Equals(""))
                                {
                                    file.ExtractToFile(pathDestinationFile);
                                }
                            }

                            //arma el progres bar
                            if (ind % 20 == 0)
                            {
                                // Progress is reported every 20 entries. With 50 entries, index 20
                                // gives round(2000/50) = 40 and index 40 gives 80.
                                double progress = Math.Round((double)(ind * 100) / filesTmp.Count());
                                updateProgress(guidProcess, progress, "Descomprimiendo " + _guidEmpresa);
                            }

                            ind++;

                        }

                        if (!Directory.Exists(pathFolderDocumentos))
                        {
                            Directory.CreateDirectory(pathFolderDocumentos);
                        }

                        // After the loop, ind is the entry count plus one, so 50 entries give
                        // round(5100/50) = 102. That is why the value is capped at 100.
                        double progressTmp = Math.Round((double)(ind * 100) / filesTmp.Count());
                        double progressBar = progressTmp >= 100 ? 100 : progressTmp;

                        updateProgress(guidProcess, progressBar, "Descomprimiendo " + _guidEmpresa);
                    }
                }

            }
            catch (Exception ex)
            {

                // The failure is not rethrown. Callers learn of it only through the monitor row
                // written next.
                LoggerMessage<CompanyRepository>.loggerCritical(MethodBase.GetCurrentMethod().Name, ex.Message, this);
                // -1 tells the pollers of the process that the extraction failed.
                updateProgress(guidProcess, -1, ex.Message);
            }
        }

        /// <summary>
        /// Funcion que determina si se esta migrando archivos de directorio
        /// </summary>
        /// <param name="indexPath"></param>
        public bool isMigrateFromBackup(string indexPath)
        {
            // True when indexPath/respaldos/<GUID> exists.
            string directoryPath = Path.Combine(Path.Combine(indexPath, "respaldos"), this._guidEmpresa);
            return Directory.Exists(directoryPath);
        }

        #region Private methods

        /// <summary>
        /// Connection settings are decoded with Util.DecodeValue on every call. A new ScriptApplier
        /// is built for each database, and it applies the named template to that database.
        /// </summary>
        void tablesConstruction(string dataBase, string Template)
        {
            var dbServerName = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            var dbUserName = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            var dbPassWord = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);

            ScriptApplier.ScriptApplier scriptApplier = new ScriptApplier.ScriptApplier(dbServerName, dbUserName, dbPassWord, dataBase);
            scriptApplier.ApplySqlScript(Template, dataBase);

        }


        /// <summary>
        /// Función que obtiene el contenido de un archivo, siendo la ruta pasada por parámetros
        /// </summary>
        /// <param name="pathFile"></param>
        /// <returns></returns>
        private string getContentFile(string pathFile)
        {
            // Reads the whole file as text and throws if the path does not exist.
            using (StreamReader readFile = File.OpenText(pathFile))
            {
                return readFile.ReadToEnd();
            }
        }


        /// <summary>
        /// Strips a leading GUID in 8-4-4-4-12 hex form, then one leading slash or backslash. For
        /// example, &lt;guid&gt;\docs\sub becomes docs\sub, a bare &lt;guid&gt; becomes empty, and
        /// a path with no leading GUID is returned unchanged apart from that one separator.
        /// </summary>
        private string replaceGUID(string path)
        {
            //quitamos el guid de la carpeta
            var nombreSinGuid = System.Text.RegularExpressions.Regex.Replace(path, @"^([0-9A-Fa-f]{8}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{12})", "");

            //Quitar la \ al inicio
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"^[\\/]");
            // Only one separator is removed, so a double separator after the GUID leaves one
            // behind.
            if (rgx.Match(nombreSinGuid).Success)
                return nombreSinGuid.Remove(0, 1);
            return nombreSinGuid;
        }

        private bool isInsideFolder(string baseFolder, string path)
        {
            // Appending a separator stops a sibling such as C:\b\abc2 from matching base C:\b\abc
            // by prefix. Both paths are fully resolved first, so .. segments are collapsed before
            // the case-insensitive comparison.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a monitor row for process 5 with status Unzip. It replaces the shared _spName and
        /// spParams, so it must not run between another method's setup and its execute call.
        /// </summary>
        private void updateProgress(string guidProcess, double progress, string description)
        {
            spParams = new List<IDataParameter>();
            _spName = "spProcessMonitor";

            spParams.Add(new SqlParameter("@GuidCompany", _guidEmpresa));
            spParams.Add(new SqlParameter("@GuidControl", guidProcess));
            spParams.Add(new SqlParameter("@Percentage", progress));
            spParams.Add(new SqlParameter("@ID_Process", 5));
            spParams.Add(new SqlParameter("@ProcessDescription", description));
            spParams.Add(new SqlParameter("@StatusProcess", "Unzip"));

            dataContext.ExecuteStoredProc(_spName, spParams, "DB_Directory");
        }

        /// <summary>
        /// Clears the stored control for process 5, the same id updateProgress reports under, so a
        /// rerun of the extraction starts fresh.
        /// </summary>
        private void deleteProcessControl()
        {
            spParams = new List<IDataParameter>();
            _spName = "spDelProcessControl";

            spParams.Add(new SqlParameter("@GuidCompany", _guidEmpresa));
            spParams.Add(new SqlParameter("@ProcessID", 5));

            dataContext.ExecuteStoredProc(_spName, spParams, "DB_Directory");
        }

        /// <summary>
        /// Función para eliminar un directorio
        /// </summary>
        /// <param name="folder"></param>
        private void deleteFolder(string folder)
        {
            // Recursive delete that does nothing when the folder does not exist.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        #endregion
    }
}
