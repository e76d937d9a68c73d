/*
 * Writes a plain-text conversion report for a migration run. The constructor resolves the target
 * path once from a configured index location. migration then opens that file for appending, writes
 * a header, a summary of counts and optional fixed-width error tables, and closes it. The writer
 * lives in a field shared by the private helpers, so logLine and the detail methods only work
 * between the open and close inside migration. An exception raised outside logLine is logged and
 * turns into an empty return value instead of propagating.
 */
using AllaZa.Repository.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;

namespace AllaZa.CommonDC
{
    class WriteLog
    {
        /// <summary>
        /// Null until migration opens it; reopened on each migration call and closed before that
        /// call returns.
        /// </summary>
        StreamWriter _logProcess;
        private const string separador = "============================================================================================================================================================================";
        /// <summary>
        /// Column widths in characters for the fixed-width tables; each cell is padded to its width
        /// so columns line up, e.g. a 10-character date padded to migFecha becomes 17 characters.
        /// </summary>
        private const int migProcType = 17;
        private const int migDocType = 21;
        private const int migFecha = 17;
        private const int migUUID = 41;
        private const int migSerie = 7;
        private const int migFolio = 7;
        private const int migRFC = 17;
        private const int migFileName = 29;
        private const int migFileType = 21;

        string _fileName = string.Empty;

        public WriteLog(string filename,string type)
        {
            // The path is resolved once per instance, so every migration call on the same instance
            // appends to the same file.
            _fileName = getPathLog(filename,type);
        }

        private string getPathLog(string fileName,string type)
        {
            string path = new SaciReferences.ConfigurationServices.ConfigurationClient().GetValue("DigitalStorage", "AppSettings", "indexLocationPath");

            // ToUpper makes the comparison case-insensitive, so "migration", "Migration" or "3"
            // all pick the migration branch; any other type returns the configured path unchanged
            // and the writer opens that path itself.
            string tipo = type.ToUpper();

            if (tipo == "MIGRATION" || tipo == "3")
            {
                path = Path.Combine(path, "migradorADD");

                // The folder must exist before the StreamWriter opens the file, or opening it
                // fails with a missing-directory error.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = Path.Combine(path, fileName + ".txt");
            }

            return path;
        }

        private void closeLog()
        {
            _logProcess.Close();
        }

        public string migration(OutputMigratorLog data)
        {
            try
            {
                string versionC = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                // Append mode adds each new report to the end of an existing file instead of
                // overwriting it.
                _logProcess = new StreamWriter(_fileName, true, Encoding.UTF8);
                logLine("");
                logLine("BITÁCORA DE CONVERSIÓN ADD");
                logLine("");
                logLine("BriteVex® " + data.applicative + " Versión " + data.applicativeVersion);
                logLine("BriteVex® Componentes Versión " + versionC);
                logLine("Fecha y hora de inicio: " + data.fechaInicio);
                logLine("Fecha y hora de término: " + data.fechaTermino);
                logLine("Empresa: " + data.aliasCompany);
                logLine("Índice del ADD: " + data.indice);
                logLine("");
                logLine("");
                logLine("RESUMEN PROCESO");
                logLine(separador);
                // PadLeft(10) right-aligns the count, e.g. "42" becomes eight spaces followed by
                // "42".
                logLine("Total de documentos convertidos con éxito        : " + data.totalConvDocs.PadLeft(10, ' '));

                foreach (CountDocs docs in data.detailCountDocs)
                {
                    string type = docs.TypeDoc;
                    // Padding type names to 40 characters keeps the colons of the per-type lines
                    // in one column.
                    type = type.PadRight(40, ' ');

                    logLine("         " + type + ": " + docs.NumberDocs.PadLeft(10, ' '));
                }
                
                logLine("Total de documentos no convertidos : " + data.totalFailDocs);
                logLine("Total de documentos leídos: " + data.totalDocs);

                if (data.detailDocs != null)
                {
                    detailDocMigration(data.detailDocs);
                }

                if(data.detailOthers != null)
                {
                    detailOtherMigration(data.detailOthers);
                }

                logLine("");
                logLine("ACUSES DE VALIDACIÓN QUE NO SE DEBEN CONVERTIR");
                logLine("Total: " + data.totalValidationRes);

                closeLog();

                return _fileName;
            }
            catch (Exception e)
            {
                SaciLog.Logger.Write(new SaciLog.LogEntry(MethodBase.GetCurrentMethod().Name + "- Error: " + e.Message + "Trace: Trace"));
                // Closes the writer only if it was opened, so the file is not left locked; the
                // empty string tells the caller no report path is available.
                if (_logProcess != null)
                    closeLog();
                return "";
            }
        }

        private void detailOtherMigration(List<DetailOther> details)
        {
            string cadena = string.Empty;

            logLine("");
            logLine("DETALLE OTROS DOCUMENTOS CON ERROR");
            logLine(separador);
            cadena = "Fecha de carga".PadRight(migFecha, ' ') + "Nombre del Archivo".PadRight(migFileName, ' ') + "Tipo Archivo".PadRight(migFileType, ' ') + "GUID del documento".PadRight(migUUID, ' ') + "Descripción Error";
            logLine(cadena);

            int cont = 0;

            foreach (DetailOther doc in details)
            {
                cadena = string.Empty;
                // The file name is padded and then cut to exactly migFileName characters, so a
                // 35-character name keeps only its first 29; the other cells are only padded, so
                // longer values shift later columns right.
                cadena = doc.fechaCarga.PadRight(migFecha, ' ') + doc.nombreArchivo.PadRight(migFileName, ' ').Substring(0, migFileName) + doc.tipoArchivo.PadRight(migFileType, ' ') +
                    doc.guidDocumento.PadRight(migUUID, ' ') + doc.descripcionError;
                logLine(cadena);

                cont++;
            }

            logLine("");
            logLine("Total con error: " + cont.ToString());
        }

        private void detailDocMigration(List<DetailDoc> details)
        {
            string cadena = string.Empty;

            logLine("");
            logLine("DETALLE DE XMLs CON ERROR");
            logLine(separador);
            cadena = "Tipo Proceso".PadRight(migProcType, ' ') + "Tipo Documento".PadRight(migDocType, ' ') + "Fecha Emisión".PadRight(migFecha, ' ') + "UUID".PadRight(migUUID, ' ') + "Serie".PadRight(migSerie, ' ') + "Folio".PadRight(migFolio, ' ') + "RFC Emisor".PadRight(migRFC, ' ') +
                        "RFC Receptor".PadRight(migRFC, ' ') + "Descripción Error";
            logLine(cadena);

            int cont = 0;

            foreach (DetailDoc doc in details)
            {
                cadena = string.Empty;
                // Serie and folio are truncated to 7 characters, e.g. folio "12345678" is written
                // as "1234567"; the other cells are only padded.
                cadena = doc.tipoProceso.PadRight(migProcType, ' ') + doc.tipoDocumento.PadRight(migDocType, ' ') + doc.fechaEmision.PadRight(migFecha, ' ') +
                        doc.UUID.PadRight(migUUID, ' ') + doc.serie.PadRight(migSerie, ' ').Substring(0, migSerie) + doc.folio.PadRight(migFolio, ' ').Substring(0, migFolio) + doc.rfcEmisor.PadRight(migRFC, ' ') +
                        doc.rfcReceptor.PadRight(migRFC, ' ') + doc.descripcionError;
                logLine(cadena);

                cont++;
            }

            logLine("");
            logLine("Total con error: " + cont.ToString());
        } 

        private void logLine(string line)
        {
            try
            {
                // Write errors are swallowed so one failed line does not abort the rest of the
                // report.
                _logProcess.WriteLine(line);
            }
            catch { }
        }
    }
}
