using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AllaZa.SQLQM
{
    /// <summary>
    /// The Description texts are the names used when a database type is turned into text; UNDEFINED
    /// covers neither store.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Base de datos documentos
        /// </summary>
        [Description("Document")]
        DOCUMENT,
        /// <summary>
        /// Base de datos otros documentos
        /// </summary>
        [Description("Other")]
        OTHER,
        /// <summary>
        /// No definido
        /// </summary>
        [Description("Undefined")]
        UNDEFINED
    }
}
