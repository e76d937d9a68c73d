// Stand-in for the ContentManager library: the kinds of file it stores.
namespace ContentManager
{
    /// <summary>
    /// XML, PDF, TIF and COMP are kept with the documents, every other kind with the other files.
    /// AddDocument and UpdateDocument parse the leading letters of their document type (a
    /// DSLCommon.MetadataType name, upper-cased) as one of these, so each such name is a member.
    /// </summary>
    public enum DocumentType
    {
        UNDEFINED,
        XML,
        PDF,
        TIF,
        COMP,
        TXT,
        ZIP,
        AUDITORIACFDI,
        AUXILIARCANCELADO,
        AUXILIARCANCELADOV,
        CAEBECBANG,
        CAENCABANG,
        COMPUESTOS,
        CONCILIACIONCREDITOS,
        CONCILIACIONDEPOSITOS,
        CONCILIACIONFORMAPAGO,
        CONT,
        DATOSDOCUMENTO,
        DEPOSITOSPROCESADOS,
        DIOT,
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
        POLIZA,
        RETENCION
    }
}
