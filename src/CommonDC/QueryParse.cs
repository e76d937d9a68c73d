using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AllaZa.CommonDC
{
    /// <summary>
    /// Clase que contiene toda la funcionalidad para proveer el armado de las consultas
    /// </summary>
    public class QueryParse
    {
        private string _querySet = string.Empty;
        private string _columns = string.Empty;
        /// <summary>
        /// Constructor que setea las variables de de intancia
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="querySet"></param>
        public QueryParse(string columns, string querySet)
        {
            _columns = columns;
            _querySet = querySet;
        }

        /// <summary>
        /// Método que realiza todo el proceso del parseo, de la consulta
        /// </summary>
        /// <returns>retorna la consulta parseada</returns>
        public string initParse()
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Incia el parseo de datos para las consultas"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            List<string> strParams = new List<string>();
            dynamic params_qs = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(_querySet);
            // The query set must be a JSON array. An entry with C and no S is a condition, an
            // entry with C and S is a sort, and an entry with Q is a sub-query; only the first
            // sort and first sub-query are used.
            IEnumerable<dynamic> cond = from dynamic p in (IEnumerable)params_qs
                                        where p.C != null && p.S == null
                                        select p;
            var sort = (from dynamic p in (IEnumerable)params_qs where p.C != null && p.S != null select p).FirstOrDefault();
            var sub = (from dynamic p in (IEnumerable)params_qs where p.Q != null select p).FirstOrDefault();
            // String.Split never returns an empty array, so the column block below always runs; an
            // empty column string still yields 'ATTR':[''].
            string[] attrs = _columns.Split(',');
            if (attrs.Length > 0)
            {
                strParams.Add(createColumns(attrs)); // Agrega las atributos a buscar
            }
            if (cond.Count() > 0)
            {
                // Each condition is joined through its ToString, so the JSON text of each
                // condition object goes into the output, for example "{...},{...}" for two
                // entries.
                string condition = String.Join(",", cond);
                strParams.Add(createCond(condition)); // Agrega las condiciones
            }
            if (sort != null)
            {
                strParams.Add(createSort(sort)); // Agrega el sort
            }
            if (sub != null)
            {
                strParams.Add(createSubQuery(sub)); //Agrega un subquery
            }
            if (strParams.Count > 0)
            {
                // Part order is fixed as ATTR, COND, SORT, SUBQ, for example
                // {'ATTR':['a','b'],'COND':[{...}]}.
                return "{" + String.Join(",", strParams) + "}";
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Crea las condiciones a partir de una variable dynamic
        /// </summary>
        /// <param name="condition"></param>
        /// <returns>Retorna la condición en el formato buscado</returns>
        private string createCond(String condition)
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Generando la Condiciones para la consulta"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            return String.Format("'COND':[{0}]", condition);
        }
        /// <summary>
        /// Crea la variable para ordenar los resultados de la consulta
        /// </summary>
        /// <param name="dynamicSort"></param>
        /// <returns> Retorna el sort en el formato buscado</returns>
        private string createSort(dynamic dynamicSort)
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Generando el Sort para la consulta"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            // An order other than "A" or "D" leaves this empty, and the empty string, not null, is
            // returned and still appended by the caller.
            string res = String.Empty;
            string order = dynamicSort.S != null ? (string)dynamicSort.S : null;
            IEnumerable<string> cols = dynamicSort.C != null ? (from dynamic c in (IEnumerable)dynamicSort.C select (string)c) : null;
            if (order != null && cols != null)
            {
                if (order.Equals("A"))
                {
                    // Doubled braces are literal braces in String.Format; columns ["a","b"] give
                    // 'SORT':{'A':['a','b']}.
                    res = string.Format("'SORT':{{'A':['{0}']}}", String.Join("','", cols));
                }
                else if (order.Equals("D"))
                {
                    // Descending order keeps the 'A' key but joins columns with ':' into one
                    // element; ["a","b"] gives 'SORT':{'A':['a:b']}.
                    String reverse = String.Join(":", cols);
                    // A single descending column gets a trailing ':' so it differs from the
                    // ascending form; ["a"] gives 'A':['a:'].
                    if(cols.Count() == 1)
                    {
                        reverse = String.Concat(reverse, ":");
                    }
                    res = string.Format("'SORT':{{'A':['{0}']}}",reverse);
                }
            }
            else
            {
                // Null is joined as an empty string by the caller, leaving an empty slot between
                // commas.
                return null;
            }
            return res;
        }
        /// <summary>
        /// Crea la variable de los subquery que resuelve contra un  hosts en particular
        /// </summary>
        /// <param name="subquery"></param>
        /// <returns> Deuvelve el subquery en el formato correcto para enviar al restore</returns>
        private string createSubQuery(dynamic subquery)
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Generando el SubQuery"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            List<string> strLst = new List<string>();
            // The caller only passes entries with Q set, so the empty-string fallback is not
            // reached from initParse.
            dynamic subParams = subquery.Q != null ? subquery.Q : String.Empty;
            // Unlike the top level, sub-query conditions also require a V value.
            IEnumerable<dynamic> cond = from dynamic p in (IEnumerable)subParams
                                        where p.C != null && p.V != null
                                        select p;
            var sort = (from dynamic p in (IEnumerable)subParams where p.C != null && p.S != null select p).FirstOrDefault();
            // N holds the sub-query's column array; only the first entry with N is used, and an
            // empty array adds no ATTR part.
            var subColumns = (from dynamic p in (IEnumerable)subParams where p.N != null select p.N).FirstOrDefault();
            if (subColumns != null && subColumns.Count > 0)
            {
                strLst.Add(createColumns(subColumns));
            }
            if (cond.Count() > 0)
            {
                strLst.Add(createCond(String.Join(",", cond)));
            }
            if (sort != null)
            {
                strLst.Add(createSort(sort));
            }

            if (strLst.Count > 0)
            {
                // The sub-query is sent as a one-element list holding a single object.
                return "'SUBQ':[{" + String.Join(",",strLst) + "}]";
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Crea las columnas para la consulta, a partir desde una variable de tipo dynamic
        /// </summary>
        /// <param name="attr"></param>
        /// <returns>retorna las columnas en el formato para la consulta</returns>
        private string createColumns(dynamic attr)
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Generando las columnas desde una variable dynamic"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            // Each column value is cast to string, so the array items must be JSON scalars.
            IEnumerable<string> columns = from dynamic v in (IEnumerable)attr
                                          select (string)v;
            return String.Format("'ATTR':['{0}']", String.Join("','",columns));
        }
        /// <summary>
        /// Crea las columnas para la consulta, a partir desde un arreglo de string
        /// </summary>
        /// <param name="attr"></param>
        /// <returns> retorna las columnas en el formato para la consulta</returns>
        private string createColumns(string[] attr)
        {
            SaciLog.Logger.Write(
                               new SaciLog.LogEntry(
                                   String.Format("{0} - {1}", MethodBase.GetCurrentMethod().Name, "Generando las columnas desde un arreglo de string"),
                                   "Trace",
                                   3,
                                   1,
                                   SaciLog.TraceEventType.Information,
                                   "QueryParse",
                                   null));
            // Columns are not trimmed or escaped; "a, b" gives 'ATTR':['a',' b'].
            return String.Format("'ATTR':['{0}']", String.Join("','", attr));
        }
    }
}
