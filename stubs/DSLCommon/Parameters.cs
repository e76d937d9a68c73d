// Stand-in for the DSLCommon library: the JSON request bodies of the service's operations.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DSLCommon.Parameters
{
    [DataContract]
    public class MetadataParameter
    {
        [DataMember] public string Field { get; set; }
        [DataMember] public string Value { get; set; }
    }

    [DataContract]
    public class InputArrayMetadata
    {
        [DataMember] public List<MetadataParameter> data { get; set; }
    }

    [DataContract]
    public class InputDataDocApp
    {
        [DataMember] public string tipo { get; set; }
        [DataMember] public string subtipo { get; set; }
        [DataMember] public string ejercicio { get; set; }
        [DataMember] public string periodo { get; set; }
        [DataMember] public string numero { get; set; }
        [DataMember] public string subtiponumero { get; set; }
        [DataMember] public string cuenta { get; set; }
        [DataMember] public string folio { get; set; }
        [DataMember] public string responsable { get; set; }
    }

    [DataContract]
    public class InputDataReference
    {
        [DataMember] public string guid { get; set; }
        [DataMember] public List<string> association { get; set; }
        [DataMember] public string applicationtype { get; set; }
        [DataMember] public string tipodoc { get; set; }
        [DataMember] public string fecha { get; set; }
        [DataMember] public string comment { get; set; }
        [DataMember] public InputDataDocApp docapp { get; set; }
    }

    [DataContract]
    public class InputArrayReference
    {
        [DataMember] public List<InputDataReference> data { get; set; }
    }

    [DataContract]
    public class InputDataCompany
    {
        [DataMember] public string version { get; set; }
        [DataMember] public string nombreempresa { get; set; }
        [DataMember] public string alias { get; set; }
        [DataMember] public string rfc { get; set; }
    }

    [DataContract]
    public class InputDataBackup
    {
        [DataMember] public string backupName { get; set; }
        [DataMember] public bool backupFSD { get; set; }
        [DataMember] public bool? backupFSO { get; set; }
    }

    [DataContract]
    public class InputDataSchema
    {
        [DataMember] public bool forceupdate { get; set; }
    }

    [DataContract]
    public class InputMergeCompanies
    {
        [DataMember] public string guidSource { get; set; }
        [DataMember] public string guidDestiny { get; set; }
    }

    [DataContract]
    public class InputDataMigrate
    {
        [DataMember] public string fuente { get; set; }
        [DataMember] public string destino { get; set; }
        [DataMember] public string rfc { get; set; }
        [DataMember] public string guidempresa { get; set; }
        [DataMember] public bool searchonbackupdirectory { get; set; }
    }

    [DataContract]
    public class InputDataRestore
    {
        [DataMember] public string backupname { get; set; }
        [DataMember] public bool ismandatory { get; set; }
    }
}
