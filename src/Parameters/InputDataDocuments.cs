using System.Runtime.Serialization;

namespace AllaZa.Parameters
{
    /// <summary>
    /// JSON body of GetDatas: the paged search of a document type.
    /// </summary>
    [DataContract]
    public class InputDataDocuments
    {
        [DataMember] public string tipodoc { get; set; }
        [DataMember] public string columnas { get; set; }
        [DataMember] public string queryset { get; set; }
        [DataMember] public int pag { get; set; }
        [DataMember] public int rpp { get; set; }
    }

    /// <summary>
    /// JSON body of GetDatasAssociated: the paged search of the documents related to guidAssociated.
    /// </summary>
    [DataContract]
    public class InputDataAssociated
    {
        [DataMember] public string guidAssociated { get; set; }
        [DataMember] public string tipodoc { get; set; }
        [DataMember] public string columnas { get; set; }
        [DataMember] public string queryset { get; set; }
        [DataMember] public int pag { get; set; }
        [DataMember] public int rpp { get; set; }
    }
}
