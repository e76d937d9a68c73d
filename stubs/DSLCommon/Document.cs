// Stand-in for the DSLCommon library: the metadata envelope of a stored document and its types.
using System;
using System.ComponentModel;
using System.Xml;

namespace DSLCommon
{
    /// <summary>
    /// Serialized by Serializer as
    /// &lt;Metadata&gt;&lt;GuidDocument/&gt;&lt;Type/&gt;&lt;Hash/&gt;&lt;TimeStamp/&gt;&lt;Document&gt;…&lt;/Document&gt;&lt;/Metadata&gt;.
    /// </summary>
    public class Metadata
    {
        public string GuidDocument { get; set; }
        public MetadataType Type { get; set; }
        public string Hash { get; set; }
        public DateTime TimeStamp { get; set; }
        public XmlElement Document { get; set; }
    }

    /// <summary>
    /// The document itself: Body holds the original XML, or &lt;string&gt;base64&lt;/string&gt; for binary files.
    /// </summary>
    public class Document
    {
        public XmlElement Body { get; set; }
        public bool Compressed { get; set; }
        public DocumentType Type { get; set; }
    }

    public enum DocumentType
    {
        XML,
        PDF,
        TIF,
        COMP,
        ZIP,
        TXT
    }

    public enum ProcessType
    {
        [Description("Respaldo")]
        Backup = 1,
        [Description("Restauración")]
        Restore = 2,
        [Description("Migración")]
        Migration = 3,
        [Description("Merge")]
        Merge = 4
    }

    public enum MetadataType
    {
        AUDITORIACFDI,
        AUXILIARCANCELADO,
        AUXILIARCANCELADOV2,
        CAEBECBANG,
        CAENCABANG,
        CONCILIACIONCREDITOS,
        CONCILIACIONDEPOSITOS,
        CONCILIACIONFORMAPAGO,
        CONT,
        Compuestos,
        DEPOSITOSPROCESADOS,
        DIOT,
        DatosDocumento,
        DatosDocumento_Manifiesto,
        DatosDocumento_Mic,
        DatosDocumento_Trasbordo,
        DatosDocumento_certificado,
        DatosDocumento_conocimiento,
        DatosDocumento_factura,
        DatosDocumento_facturaAsociada,
        DatosDocumento_listaempaque,
        FACTURA,
        FLUJOEFECTIVOINICIO,
        FLUJOEFECTIVOREBOTE,
        FOLIO,
        GIVA,
        GTMIEMBARQUE,
        GTMMBL,
        GTMMSV,
        LIBROCONTABLE,
        METADATADOCUMENTOSSOPORTE,
        PDF,
        POLIZA,
        RETENCION
    }
}
