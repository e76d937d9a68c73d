// Stand-in for the DigitalStorage.SQL.QM library: builds a SELECT from a JSON query and the dictionary.
using System.Collections.Generic;
using System.Linq;
using DigitalStorage.SQL.QM.ADD.Interface;
using DigitalStorage.SQL.QM.Config.DataSources;
using DigitalStorage.SQL.QM.SqlParamConfig;
using DSLCommon.ErrorHandling;
using Newtonsoft.Json;

namespace DigitalStorage.SQL.QM
{
    /// <summary>
    /// Builds one statement of the form
    /// SELECT T.Field Tag, ... FROM T LEFT JOIN U ON U.Key = T.Key WHERE ... ORDER BY T.Field [DESC]
    /// where T is the table of GuidDocument (GuidCertificate when a CERTIFICADO tag is asked for) or, when
    /// that table is not used, the first table used; every other table is joined on its document key.
    /// Tags of ATTR that the dictionary lacks are left out; in COND or SORT they are an error.
    /// Conditions: O 0 is equality (IN for several values); each SUBQ restricts the documents to those
    /// its own conditions find.
    /// </summary>
    public class SqlConstructor
    {
        private SqlQuery query;

        public ConfigQueryDataSource DataSource { get; private set; }

        public static SqlConstructor Create()
        {
            return new SqlConstructor();
        }

        public SqlConstructor ConfigDataSource(ConfigQueryDataSource dataSource)
        {
            DataSource = dataSource;
            return this;
        }

        public SqlConstructor ConfigQuery(string query)
        {
            this.query = JsonConvert.DeserializeObject<SqlQuery>(query);
            return this;
        }

        public IEnumerable<string> Build()
        {
            return new List<string> { BuildSelect(DictionaryMapContext.Instance.Dictionay, query, false) };
        }

        private static string BuildSelect(DictionaryMap map, SqlQuery q, bool subQuery)
        {
            List<IDiccionarioElement> fields = (q.Attributes ?? new List<string>()).Select(map.Find).Where(e => e != null).Distinct().ToList();
            List<IDiccionarioElement> conditions = (q.Conditions ?? new List<SqlQueryCondition>()).Select(c => Require(map, c.Campo)).ToList();
            List<IDiccionarioElement> sorts = (q.Sort ?? new List<SqlQuerySort>()).Select(s => Require(map, s.Tag)).ToList();

            List<string> tables = fields.Concat(conditions).Concat(sorts).Select(e => e.TablaADD).Distinct().ToList();
            string anchor = map.Find(fields.Any(e => e.Documento == "CERTIFICADO") ? "GuidCertificate" : "GuidDocument").TablaADD;
            string main = tables.Count == 0 || tables.Contains(anchor) ? anchor : tables[0];
            string mainKey = main + "." + map.JoinKey(main);

            string select = subQuery ? mainKey : string.Join(", ", fields.Select(e => e.TablaADD + "." + e.CampoADD + " " + e.Etiqueta));
            string sql = (select.Length == 0 ? "SELECT" : "SELECT " + select) + " FROM " + main;
            foreach (string table in tables.Where(t => t != main))
            {
                sql += " LEFT JOIN " + table + " ON " + table + "." + map.JoinKey(table) + " = " + mainKey;
            }

            List<string> where = new List<string>();
            for (int i = 0; i < conditions.Count; i++)
            {
                where.Add(Condition(conditions[i], q.Conditions[i]));
            }
            foreach (SqlQuery sub in q.SubQueries ?? new List<SqlQuery>())
            {
                where.Add(mainKey + " IN (" + BuildSelect(map, sub, true) + ")");
            }
            sql += " WHERE " + (where.Count == 0 ? "1 = 1" : string.Join(" AND ", where));

            if (!subQuery && sorts.Count > 0)
            {
                sql += " ORDER BY " + string.Join(", ", sorts.Select((e, i) => e.TablaADD + "." + e.CampoADD + (q.Sort[i].Descending ? " DESC" : "")));
            }
            return sql;
        }

        private static string Condition(IDiccionarioElement element, SqlQueryCondition condition)
        {
            if (condition.Operador != 0)
            {
                throw Invalid("El operador " + condition.Operador + " no es válido", ADDERRORCODE.GenerateQueryError);
            }
            List<string> values = (condition.Valores ?? new List<string>()).Select(v => "'" + (v ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'").ToList();
            string field = element.TablaADD + "." + element.CampoADD;
            if (values.Count == 0)
            {
                return "1 = 0";
            }
            return values.Count == 1 ? field + " = " + values[0] : field + " IN (" + string.Join(", ", values) + ")";
        }

        private static IDiccionarioElement Require(DictionaryMap map, string tag)
        {
            IDiccionarioElement element = map.Find(tag);
            if (element == null)
            {
                throw Invalid("La etiqueta " + tag + " no existe en el diccionario", ADDERRORCODE.ParamsTagsNotFound);
            }
            return element;
        }

        private static StorageException Invalid(string message, ADDERRORCODE code)
        {
            return new StorageException(message, new StorageExceptionMsg
            {
                code = code,
                message = message,
                cause = message,
                clientMessage = "La consulta no es válida",
                type = StorageErrors.getDescription(AddErrorType.UserError),
                category = StorageErrors.getDescription(AddErrorCategory.TablasADD)
            });
        }
    }
}
