// Stand-in for the DigitalStorage.SQL.QM library: the elements of the data dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DigitalStorage.SQL.QM.ADD;
using DigitalStorage.SQL.QM.ADD.Interface;
using Newtonsoft.Json;

namespace DigitalStorage.SQL.QM
{
    /// <summary>
    /// The dictionary file: {"Tablas":[{Tabla, Llave}], "Elementos":[{Etiqueta, Documento, TablaADD, CampoADD, ...}]}.
    /// Llave is the column of each table that holds the document guid; the tables are joined on it.
    /// </summary>
    public class DictionaryMap : IEnumerable<IDiccionarioElement>
    {
        private List<DiccionarioElement> elements = new List<DiccionarioElement>();
        private Dictionary<string, DiccionarioElement> byTag = new Dictionary<string, DiccionarioElement>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private class DictionaryFile
        {
            public List<TableKey> Tablas { get; set; }
            public List<DiccionarioElement> Elementos { get; set; }
        }

        private class TableKey
        {
            public string Tabla { get; set; }
            public string Llave { get; set; }
        }

        public static DictionaryMap FromJson(string json)
        {
            DictionaryFile file = JsonConvert.DeserializeObject<DictionaryFile>(json);
            DictionaryMap map = new DictionaryMap();
            map.elements = file.Elementos ?? new List<DiccionarioElement>();
            foreach (DiccionarioElement element in map.elements)
            {
                map.byTag[element.Etiqueta] = element;
            }
            foreach (TableKey table in file.Tablas ?? new List<TableKey>())
            {
                map.keys[table.Tabla] = table.Llave;
            }
            return map;
        }

        public IDiccionarioElement Find(string tag)
        {
            DiccionarioElement element;
            return tag != null && byTag.TryGetValue(tag.Trim(), out element) ? element : null;
        }

        /// <summary>
        /// The column of a table that holds the document guid (GuidDocument when not listed).
        /// </summary>
        public string JoinKey(string table)
        {
            string key;
            return keys.TryGetValue(table, out key) ? key : "GuidDocument";
        }

        public IEnumerator<IDiccionarioElement> GetEnumerator()
        {
            return elements.Cast<IDiccionarioElement>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
