// Stand-in for the DigitalStorage.SQL.QM library: the data dictionary of a company (tags, tables, fields).
using System;
using System.Configuration;
using System.IO;
using DigitalStorage.SQL.QM.ADD.Interface;
using DigitalStorage.SQL.QM.Config.DataSources;

namespace DigitalStorage.SQL.QM
{
    /// <summary>
    /// Holds the dictionary read from the JSON file named by the data source (Diccionario), or by
    /// appSettings DictionaryPath when none is given; a relative path is taken from the program's folder.
    /// </summary>
    public class DictionaryMapContext
    {
        public static DictionaryMapContext Instance { get; } = new DictionaryMapContext();

        private readonly object sync = new object();
        private DictionaryMap dictionary;
        private string loadedPath;

        private DictionaryMapContext()
        {
        }

        public ConfigQueryDataSource DataSources { get; private set; }

        public DictionaryMap Dictionay
        {
            get { return Load(null); }
        }

        public string TableJoinConnectionString { get; set; }

        public void ConfigDictionary(ConfigQueryDataSource dataSource)
        {
            DataSources = dataSource;
            Load(dataSource == null ? null : dataSource.Diccionario);
        }

        /// <summary>
        /// The element of a tag (case-insensitive), or null when the dictionary has no such tag.
        /// </summary>
        public IDiccionarioElement GetDictionaryElement(string tag)
        {
            return Load(null).Find(tag);
        }

        private DictionaryMap Load(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = loadedPath ?? ConfigurationManager.AppSettings["DictionaryPath"];
            }
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            lock (sync)
            {
                if (dictionary == null || !fullPath.Equals(loadedPath))
                {
                    dictionary = DictionaryMap.FromJson(File.ReadAllText(fullPath));
                    loadedPath = fullPath;
                }
                return dictionary;
            }
        }
    }
}
