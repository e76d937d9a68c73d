// Stand-in for the DigitalStorage.SQL.QM library: one element (tag) of the data dictionary, as read from its file.
using DigitalStorage.SQL.QM.ADD.Interface;

namespace DigitalStorage.SQL.QM.ADD
{
    public class DiccionarioElement : IDiccionarioElement
    {
        public string IdItem { get; set; }
        public string Etiqueta { get; set; }
        public string Documento { get; set; }
        public string TablaADD { get; set; }
        public string CampoADD { get; set; }
        public string TipoDato { get; set; }
        public string Orden { get; set; }
        public string Descripcion { get; set; }
        public string Agrupador { get; set; }
        public string Visible { get; set; }
        public string Suma { get; set; }
    }
}
