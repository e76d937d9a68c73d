// Stand-in for the DigitalStorage.SQL.QM library: the JSON query {'ATTR','COND','SORT','SUBQ'}.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DigitalStorage.SQL.QM.SqlParamConfig
{
    public class SqlQueryStringArrayParameter
    {
        [JsonProperty("ATTR")]
        public List<string> Atributos { get; set; }

        [JsonProperty("COND")]
        public List<SqlQueryCondition> Condiciones { get; set; }

        [JsonProperty("SORT")]
        public Dictionary<string, List<string>> Orden { get; set; }

        [JsonProperty("SUBQ")]
        public List<SqlQueryStringArrayParameter> Subconsultas { get; set; }
    }

    public class SqlQueryCondition
    {
        [JsonProperty("C")]
        public string Campo { get; set; }

        [JsonProperty("V")]
        public List<string> Valores { get; set; }

        [JsonProperty("O")]
        public int Operador { get; set; }
    }
}
