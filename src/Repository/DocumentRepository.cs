using AllaZa.Repository.Parameters;
using AllaZa.SQLQM;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace AllaZa.Repository
{
    /// <summary>
    /// Queries go through dataContext as JSON documents listing attributes (ATTR) and conditions
    /// (COND).
    /// </summary>
    public class DocumentRepository : RepositoryBase
    {
        public DocumentRepository(string GuidEmpresa) : base(GuidEmpresa)
        {
        }

        /// <summary>
        /// Funcion que ejecuta un query y regresa el resultado en un DataTable.
        /// Consulta query General
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataTable GetDocuments(string query)
        {
            // Every overload returns whatever DataTable the data context produces for the query.
            return dataContext.GetDataQuery(query, "");
        }

        /// <summary>
        /// Funcion que ejecuta un query y regresa el resultado en un DataTable.
        /// Consulta Query especifica para documentos de Metadata / Contenido
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataTable GetDocuments(string query, DatabaseType dbType, int pag, int rpp, out int totalReg)
        {
            totalReg = 0;
            return dataContext.GetDataQuery(query, dbType, pag, rpp, out totalReg);
        }

        /// <summary>
        /// Funcion que ejecuta un query y regresa el resultado en un DataTable.
        /// Consulta Query especifica para documentos de Metadata / Contenido
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public DataTable GetDocuments(string query, DatabaseType dbType, string guidAssociated, int pag, int rpp, out int totalReg)
        {
            totalReg = 0;
            return dataContext.GetDataQuery(query, dbType, guidAssociated, pag, rpp, out totalReg);
        }

        /// <summary>
        /// Funcion que recibe el guid del documento a eliminar y regresa un OutPutParameter
        /// </summary>
        /// <param name="guidDoc"></param>
        /// <returns></returns>
        public List<OutPutParameter> DeletedOutPutValues(string guidDoc)
        {
            List<OutPutParameter> result = new List<OutPutParameter>();
            DataTable dtDocumentInfo = new DataTable();
            // SerializeObject emits the GUID as a quoted, escaped JSON string, so quotes in
            // guidDoc cannot break the query text. A null guidDoc becomes the literal null.
            string json = @"{'ATTR':['GuidDocument','UUID','Type'],
                                'COND':[{'C':'GuidDocument','V':[" + JsonConvert.SerializeObject(guidDoc) + @"],'O':0}]}";

            dtDocumentInfo = dataContext.GetDataQuery(json, "");
            // Only the first matching row is used; an unknown GUID yields an empty list.
            if (dtDocumentInfo.Rows.Count > 0)
            {
                result.Add(new OutPutParameter() { Field = "UUID", Value = dtDocumentInfo.Rows[0]["UUID"] });
                result.Add(new OutPutParameter() { Field = "Type", Value = dtDocumentInfo.Rows[0]["Type"] });
            }

            return result;
        }

        /// <summary>
        /// Funcion que me devuelve las referencias de un documento.
        /// </summary>
        /// <param name="guiddoc"></param>
        /// <returns></returns>
        public DataTable GetReference(string guiddoc)
        {
            // Matches on Guid_Exp, so references are found from the document's own side.
            string json = @"{'ATTR':['Guid_Rel','Guid_Exp','Type_Exp','ApplicationType_Exp','TimeStamp_Exp','Comment_Exp'],
                                'COND':[{'C':'Guid_Exp','V':[" + JsonConvert.SerializeObject(guiddoc) + @"],'O':0}]}";

            return dataContext.GetDataQuery(json, "");
        }


        /// <summary>
        /// Funcion que recibe un guidDocumenrt y retorna el tipo del documento.
        /// </summary>
        /// <param name="guidDoc"></param>
        /// <returns></returns>
        public OutPutParameter GetDocumentType(string guidDoc)
        {

            // When the document is not found, Field and Value are left unset instead of null being
            // returned.
            OutPutParameter result = new OutPutParameter();
            DataTable dtDocumentInfo = new DataTable();
            string json = @"{'ATTR':['GuidDocument','Type'],
                                'COND':[{'C':'GuidDocument','V':[" + JsonConvert.SerializeObject(guidDoc) + @"],'O':0}]}";


            dtDocumentInfo = dataContext.GetDataQuery(json, "");
            if (dtDocumentInfo.Rows.Count > 0)
            {
                result.Field = "Type";
                result.Value = dtDocumentInfo.Rows[0]["Type"];
            }
            return result;
        }
    }
}
