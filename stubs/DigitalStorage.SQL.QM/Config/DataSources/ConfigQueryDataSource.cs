// Stand-in for the DigitalStorage.SQL.QM library: where the dictionary and the data come from.
namespace DigitalStorage.SQL.QM.Config.DataSources
{
    public class ConfigQueryDataSource
    {
        public string DbConnection { get; set; }

        public string Diccionario { get; set; }

        public string GuidEmpresa { get; set; }
    }
}
