/*
 * Migration log record: a header about the run, three detail lists, and the per-type counts.
 * Totals, dates and indice are kept as strings, not numbers, so readers must parse them
 * themselves. DetailDoc describes one document with its dates, identifiers, issuer and receiver
 * rfc and an error text. DetailOther describes one other uploaded file. CountDocs pairs a document
 * type with its count.
 */
using System;
using System.Collections.Generic;

namespace AllaZa.Repository.Parameters
{
    public class OutputMigratorLog
    {
        public string applicative { get; set; }
        public string logName { get; set; }
        public string rfc { get; set; }
        public string aliasCompany { get; set; }
        public string applicativeVersion { get; set; }
        public string fechaInicio { get; set; }
        public string fechaTermino { get; set; }
        public string totalDocs { get; set; }
        public string totalFailDocs { get; set; }
        public string totalConvDocs { get; set; }
        /// <summary>
        /// Holds one entry per document, each with its own descripcionError text.
        /// </summary>
        public List<DetailDoc> detailDocs { get; set; }
        /// <summary>
        /// Holds one entry per file that is not a document, keyed by guidDocumento.
        /// </summary>
        public List<DetailOther> detailOthers { get; set; }
        /// <summary>
        /// Holds one count per document type. NumberDocs is also a string.
        /// </summary>
        public List<CountDocs> detailCountDocs { get; set; }
        public string indice { get; set; }
        public string idProcess { get; set; }
        public string totalValidationRes { get; set; }
    }

    public class DetailDoc
    {
        public String tipoProceso { get; set; }
        public String tipoDocumento { get; set; }
        public String fechaEmision { get; set; }
        public String UUID { get; set; }
        public String serie { get; set; }
        public String folio { get; set; }
        public String rfcEmisor { get; set; }
        public String rfcReceptor { get; set; }
        public String descripcionError { get; set; }
    }

    public class DetailOther
    {
        public String fechaCarga { get; set; }
        public String nombreArchivo { get; set; }
        public String tipoArchivo { get; set; }
        public String guidDocumento { get; set; }
        public String descripcionError { get; set; }
    }

    public class CountDocs
    {
        public string TypeDoc { get; set; }
        public string NumberDocs { get; set; }
    }
}
