// Stand-in for the DSLCommon library: the service's error exception, its JSON body and codes.
using System;
using System.ComponentModel;

namespace DSLCommon.ErrorHandling
{
    public class StorageException : Exception
    {
        public StorageExceptionMsg details { get; set; }

        public StorageException(string message, StorageExceptionMsg details)
            : base(message)
        {
            this.details = details;
        }

        public StorageException(string message, ADDERRORCODE code)
            : this(message, new StorageExceptionMsg { code = code, message = message })
        {
        }
    }

    /// <summary>
    /// The JSON error body; code is written as its number.
    /// </summary>
    public class StorageExceptionMsg
    {
        public ADDERRORCODE code { get; set; }
        public string message { get; set; }
        public string cause { get; set; }
        public string clientMessage { get; set; }
        public string type { get; set; }
        public string category { get; set; }
    }

    public enum ADDERRORCODE
    {
        Undefined = 0,
        InvalidParam = 1,
        BadInput = 2,
        ConfigNotFound = 3,
        ParamsTagsNotFound = 4,
        GenerateQueryError = 5,
        ADDDocumentoInput = 6,
        HandleADDInput = 7,
        NOT_VALID_XML = 8,
        LACK_PASSWORD = 9,
        TRANSACTION_FAILED = 10,
        UPD_METADATA_ERROR = 11,
        GET_EXPORTMETADATAINFO_ERROR = 12,
        INTERNAL_ERROR = 13,
        InvalidBackup = 14,
        RESTORE_INVALID_COMPANY = 15,
        RESTORE_INVALID_CONTENT = 16,
        RESTORE_INVALID_PATH = 17,
        ERROR_MERGE = 18,
        ERROR_705_STORAGE_SERVICE_INVALID_BACKUP_FILE_NAME = 705,
        ERROR_712_STORAGE_SERVICE_INVALID_MIGRATION = 712,
        ERROR_718_STORAGE_SERVICE_INVALID_BIGGVERSION_SCHEMAS = 718
    }

    public enum AddErrorType
    {
        [Description("Error de aplicación")]
        AplicactionErro,
        [Description("Solicitud incorrecta")]
        BADREQUEST,
        [Description("Cliente")]
        CLIENT,
        [Description("Falta de credenciales")]
        LACK_PASSWORD,
        [Description("No encontrado")]
        NOT_FOUND,
        [Description("Error de negocio")]
        NegocioError,
        [Description("Servicio")]
        SERVICE,
        [Description("Sistema")]
        SYSTEM,
        [Description("Error del servidor")]
        ServerError,
        [Description("Error de usuario")]
        UserError,
        [Description("Error crítico")]
        _ERROR_CRITICAL
    }

    public enum AddErrorCategory
    {
        [Description("Error de negocio")]
        BUSINESSERROR,
        [Description("Cliente")]
        CLIENT,
        [Description("Base de datos")]
        DATA_BASE,
        [Description("Documento")]
        Document,
        [Description("Empresa")]
        Empresa,
        [Description("Negocio ADD")]
        NegocioADD,
        [Description("Restauración")]
        RESTORE,
        [Description("SQL")]
        SQL,
        [Description("Servicio de almacenamiento - restauración de empresa")]
        STORAGE_SERVICE_RESTORE_COMPANY,
        [Description("Tablas ADD")]
        TablasADD,
        [Description("Usuario")]
        USER,
        [Description("Excepciones SQL")]
        _ERROR_SQLExceptions
    }

    public static class StorageErrors
    {
        public static string getDescription(AddErrorType type)
        {
            return Util.describe(type);
        }

        public static string getDescription(AddErrorCategory category)
        {
            return Util.describe(category);
        }
    }

    public static class PropertiesGlobals
    {
        public const ADDERRORCODE MSG_ERROR_ADD_DOCUMNETNULL = ADDERRORCODE.ADDDocumentoInput;
        public const ADDERRORCODE MSG_ERROR_BD = ADDERRORCODE.TRANSACTION_FAILED;
        public const ADDERRORCODE MSG_ERROR_REST_CONTENT_PROPOTIES = ADDERRORCODE.HandleADDInput;
    }
}
