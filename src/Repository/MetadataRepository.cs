/*
 * Looks up a document's issuer RFC, date and UUID by its GuidDocument and returns them as a list
 * of field/value output parameters. Both MetadatOutValues overloads get their table from getData.
 * getData puts the document guid into a JSON-like attribute/condition string and passes it to
 * dataContext.GetDataQuery. Only the first returned row is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AllaZa.Repository
{
    public class MetadataRepository : RepositoryBase
    {
        private string _jsonConfig;

        public MetadataRepository(string GuidEmpresa) : base(GuidEmpresa)
        {

        }

        /// <summary>
        /// Always queries as FACTURA. With no matching row the list comes back empty; otherwise it
        /// holds three entries in the order RFCEmisor, Fecha, UUID.
        /// </summary>
        public List<Parameters.OutPutParameter> MetadatOutValues(string guidDoc)
        {
            var retVal = new List<Parameters.OutPutParameter>();
            DataTable dt = getData(guidDoc, DSLCommon.MetadataType.FACTURA);
            if (dt.Rows.Count > 0)
            {
                // UUID falls back to an empty string when the result lacks that column, while
                // RFCEmisor and Fecha are read directly and must be present.
                var uuid = dt.Columns.Contains("UUID") ? dt.Rows[0]["UUID"].ToString() : "";
                retVal.Add(new Parameters.OutPutParameter { Field = "RFCEmisor", Value = dt.Rows[0]["RFCEmisor"] });
                retVal.Add(new Parameters.OutPutParameter { Field = "Fecha", Value = dt.Rows[0]["Fecha"] });
                retVal.Add(new Parameters.OutPutParameter { Field = "UUID", Value = uuid });
            }
            return retVal;
        }

        public List<Parameters.OutPutParameter> MetadatOutValues(string guidDoc, DSLCommon.MetadataType docType)
        {
            var retVal = new List<Parameters.OutPutParameter>();
            DataTable dt = getData(guidDoc, docType);
            // Retention documents keep their identifier in UUIDRetenciones, but it is still
            // reported under the output field UUID. For example, RETENCION reads column
            // UUIDRetenciones, and any other type reads UUID.
            string uuidType = docType == DSLCommon.MetadataType.RETENCION ? "UUIDRetenciones" : "UUID";
            if (dt.Rows.Count > 0)
            {
                var uuid = dt.Columns.Contains(uuidType) ? dt.Rows[0][uuidType].ToString() : "";
                retVal.Add(new Parameters.OutPutParameter { Field = "RFCEmisor", Value = dt.Rows[0]["RFCEmisor"] });
                retVal.Add(new Parameters.OutPutParameter { Field = "Fecha", Value = dt.Rows[0]["Fecha"] });
                retVal.Add(new Parameters.OutPutParameter { Field = "UUID", Value = uuid });
            }
            return retVal;
        }

        private DataTable getData(string guidDoc, DSLCommon.MetadataType docType)
        {
            string metadataVariant = string.Empty;

            //Se recuperan solamente los datos requeridos
            if (docType == DSLCommon.MetadataType.RETENCION)
            {
                // ATTR lists the columns to return, and its last entry is the uuid column the
                // caller looks for. COND matches GuidDocument against guidDoc.
                metadataVariant = @"{'ATTR':['GuidDocument','RFCEmisor','Fecha','UUIDRetenciones'],
                                'COND':[{'C':'GuidDocument','V':['" + guidDoc + @"'],'O':0}]}";
            }
            else
            {
                metadataVariant = @"{'ATTR':['GuidDocument','RFCEmisor','Fecha','UUID'],
                                'COND':[{'C':'GuidDocument','V':['" + guidDoc + @"'],'O':0}]}";
            }
            if (metadataVariant.Equals(string.Empty))
            {
                return new DataTable();
            }

            return dataContext.GetDataQuery(metadataVariant, "");
        }

    }

}
