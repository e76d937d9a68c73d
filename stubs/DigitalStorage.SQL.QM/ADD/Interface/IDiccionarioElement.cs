// Stand-in for the DigitalStorage.SQL.QM library: one element (tag) of the data dictionary.
namespace DigitalStorage.SQL.QM.ADD.Interface
{
    public interface IDiccionarioElement
    {
        string IdItem { get; }
        string Etiqueta { get; }
        string Documento { get; }
        string TablaADD { get; }
        string CampoADD { get; }
        string TipoDato { get; }
        string Orden { get; }
        string Descripcion { get; }
        string Agrupador { get; }
        string Visible { get; }
        string Suma { get; }
    }
}
