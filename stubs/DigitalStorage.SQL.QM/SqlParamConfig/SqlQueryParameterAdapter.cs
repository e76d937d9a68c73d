// Stand-in for the DigitalStorage.SQL.QM library: turns the JSON query into the form SqlConstructor reads.
using System.Collections.Generic;
using System.Linq;

namespace DigitalStorage.SQL.QM.SqlParamConfig
{
    public static class SqlQueryParameterAdapter
    {
        /// <summary>
        /// SORT {'A':['a','b']} sorts ascending on a, b; an entry holding ':' ('a:b', or 'a:' for one
        /// column) sorts descending on its parts.
        /// </summary>
        public static SqlQuery ConvertParameter(SqlQueryStringArrayParameter parameter)
        {
            SqlQuery query = new SqlQuery
            {
                Attributes = parameter.Atributos ?? new List<string>(),
                Conditions = parameter.Condiciones ?? new List<SqlQueryCondition>(),
                Sort = new List<SqlQuerySort>(),
                SubQueries = (parameter.Subconsultas ?? new List<SqlQueryStringArrayParameter>()).Select(ConvertParameter).ToList()
            };
            foreach (string entry in (parameter.Orden ?? new Dictionary<string, List<string>>()).SelectMany(s => s.Value))
            {
                bool descending = entry.Contains(":");
                foreach (string tag in entry.Split(':').Where(t => t.Trim().Length > 0))
                {
                    query.Sort.Add(new SqlQuerySort { Tag = tag.Trim(), Descending = descending });
                }
            }
            return query;
        }
    }

    public class SqlQuery
    {
        public List<string> Attributes { get; set; }
        public List<SqlQueryCondition> Conditions { get; set; }
        public List<SqlQuerySort> Sort { get; set; }
        public List<SqlQuery> SubQueries { get; set; }
    }

    public class SqlQuerySort
    {
        public string Tag { get; set; }
        public bool Descending { get; set; }
    }
}
