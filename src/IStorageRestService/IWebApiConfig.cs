/*
 * Declares the storage service's HTTP surface as a WCF REST contract, which Program hosts through
 * WebServiceHost for the Storage class. Each operation maps a URI template and verb to a method
 * and binds path segments and query-string values to its string parameters by name. Every
 * operation returns a Stream, so the implementation writes the raw response body itself instead of
 * letting WCF serialize a result. A trailing Stream parameter under Bare style receives the
 * request body unparsed, while a DataContract parameter with RequestFormat Json is deserialized
 * from the JSON body before the method runs.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using DSLCommon.Parameters;
using AllaZa.Parameters;

namespace IStorageRestService
{
    /// <summary>
    /// REST contract of the storage service: every public operation of AllaZa.Storage.
    /// Reads are GET, writes POST with a JSON body (or the raw request body), deletions DELETE.
    /// </summary>
    [ServiceContract]
    public interface IWebApiConfig
    {
        [OperationContract]
        [WebGet(UriTemplate = "/GetTagList/{guidempresa}/{tipodocumento}")]
        Stream GetTagList(string guidempresa, string tipodocumento);

        /// <summary>
        /// The Stream parameter is filled with the raw request body because the style is Bare and
        /// the other two values come from the path; WCF accepts a Stream body only when every other
        /// parameter is bound from the URI, so adding a non-URI parameter here would break the
        /// contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/AddDocument/{guidempresa}/{tipodocumento}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream AddDocument(string guidempresa, string tipodocumento, Stream documentcontent);

        /// <summary>
        /// Same binding as AddDocument: company and type from the path, the whole unparsed body as
        /// the last parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/AddDocuments/{guidempresa}/{tipodocumento}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream AddDocuments(string guidempresa, string tipodocumento, Stream documentscontent);

        /// <summary>
        /// Both identifiers come from the path, and the request carries no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/DeleteDocument/{guidempresa}/{guiddoc}")]
        Stream DeleteDocument(string guidempresa, string guiddoc);

        /// <summary>
        /// The parameter order differs from the template order because WCF binds template variables
        /// by name, not by position; renaming a parameter without renaming its template variable
        /// breaks the binding. Here pag and rpp arrive as URL strings, unlike the int fields of
        /// InputDataDocuments that GetDatas receives.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetDocuments/{guidempresa}/{pag}/{rpp}/{tipodoc}?columnas={columnas}&queryset={queryset}")]
        Stream GetDocuments(string guidempresa, string columnas, string queryset, string pag, string rpp, string tipodoc);

        /// <summary>
        /// Bare style means the JSON body is the InputDataDocuments object itself, not wrapped in a
        /// property named inputData; only the company comes from the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/GetDatas/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetDatas(string guidempresa, InputDataDocuments inputData);

        /// <summary>
        /// Bound like GetDatas, but the body is an InputDataAssociated, which adds guidAssociated
        /// to the same paging and filter fields.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/GetDatasAssociated/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetDatasAssociated(string guidempresa, InputDataAssociated data);

        // Mono's WCF does not dispatch Task<Stream>: Storage implements this one explicitly.
        [OperationContract]
        [WebGet(UriTemplate = "/GetDocumentsFiles/{guidempresa}?query={query}")]
        Stream GetDocumentsFiles(string guidempresa, string query);

        [OperationContract]
        [WebGet(UriTemplate = "/GetDocumentOneFile/{guidempresa}/{guiddoc}")]
        Stream GetDocumentOneFile(string guidempresa, string guiddoc);

        /// <summary>
        /// All the guids arrive as one query-string value, so splitting them into separate
        /// identifiers is left to the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetDocumentsZipFile/{guidempresa}?guids={guids}")]
        Stream GetDocumentsZipFile(string guidempresa, string guids);

        [OperationContract]
        [WebGet(UriTemplate = "/GetDocumentTypeList/{guidempresa}")]
        Stream GetDocumentTypeList(string guidempresa);

        /// <summary>
        /// Three path segments plus the raw body; as in AddDocument, the Stream must stay the last
        /// parameter and the only one not bound from the URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/UpdateDocument/{guidempresa}/{guiddoc}/{tipodocumento}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateDocument(string guidempresa, string guiddoc, string tipodocumento, Stream datatoupdate);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/BackupCompany/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream BackupCompany(string guidempresa, InputDataBackup datatorestore);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/MergeCompanies/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream MergeCompanies(string guidempresa, InputMergeCompanies datatomerge);

        [OperationContract]
        [WebGet(UriTemplate = "/GetBackupType/{guidempresa}/{backupname}")]
        Stream GetBackupType(string guidempresa, string backupname);

        /// <summary>
        /// A POST with no body parameter: everything the call needs is in the two path segments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/UnzipBackup/{guidempresa}/{backupname}")]
        Stream UnzipBackup(string guidempresa, string backupname);

        [OperationContract]
        [WebGet(UriTemplate = "/ValidateSchemaCompany/{guidempresa}")]
        Stream ValidateSchemaCompany(string guidempresa);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/UpdateSchemaCompany/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateSchemaCompany(string guidempresa, InputDataSchema data);

        /// <summary>
        /// The only input is the JSON body, because the template has no path variables.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/MigrateData", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream MigrateData(InputDataMigrate optionaldata);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/CancelMigrate/{guidempresa}/{guidprocess}")]
        Stream CancelMigrate(string guidempresa, string guidprocess);

        /// <summary>
        /// Keyed by the process guid alone, with no company segment, so that guid by itself selects
        /// the run whose progress is read.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetPercentage/{guidprocess}")]
        Stream GetPercentage(string guidprocess);

        /// <summary>
        /// Two values come from the path and two from the query string; all four are bound by name
        /// as plain strings.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetProcessLog/{guidempresa}/{processtype}?razonsocial={razonsocial}&version={version}")]
        Stream GetProcessLog(string guidempresa, string processtype, string razonsocial, string version);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/CreateCompany", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CreateCompany(InputDataCompany dataempresa);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/DeleteCompany/{guidempresa}")]
        Stream DeleteCompany(string guidempresa);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/RestoreCompany/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream RestoreCompany(string guidempresa, InputDataRestore datatorestore);

        /// <summary>
        /// Shares the InputArrayMetadata body type with UpdateMetadata, so a change to that type
        /// affects both operations.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/AddMetadata/{guidempresa}/{guiddoc}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream AddMetadata(string guidempresa, string guiddoc, InputArrayMetadata datatoadd);

        [OperationContract]
        [WebGet(UriTemplate = "/GetMigrationSummary/{guidempresa}/{guidprocess}")]
        Stream GetMigrationSummary(string guidempresa, string guidprocess);

        [OperationContract]
        [WebGet(UriTemplate = "/GetExclusiveProcess/{guidempresa}")]
        Stream GetExclusiveProcess(string guidempresa);

        [OperationContract]
        [WebGet(UriTemplate = "/GetCompanyStorageState/{guidempresa}")]
        Stream GetCompanyStorageState(string guidempresa);

        /// <summary>
        /// A POST with only the company in the path and no body parameter; InsertContent follows
        /// the same shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/ApplyTunningActions/{guidempresa}")]
        Stream ApplyTunningActions(string guidempresa);

        [OperationContract]
        [WebGet(UriTemplate = "/GetLostReferences/{guidempresa}/{tipo}")]
        Stream GetLostReferences(string guidempresa, string tipo);

        /// <summary>
        /// The only operation with neither a path variable nor a body: the request URL alone
        /// triggers it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/InstallCommonDB")]
        Stream InstallCommonDB();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/InsertContent/{guidempresa}")]
        Stream InsertContent(string guidempresa);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/UpdateMetadata/{guidempresa}/{guiddoc}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateMetadata(string guidempresa, string guiddoc, InputArrayMetadata datatoupdate);

        [OperationContract]
        [WebGet(UriTemplate = "/GetReference/{guidempresa}/{guiddoc}")]
        Stream GetReference(string guidempresa, string guiddoc);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/UpdateReference/{guidempresa}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream UpdateReference(string guidempresa, InputArrayReference datatoupdate);

        /// <summary>
        /// A DELETE that also reads a query string: guids arrives as one string next to the path's
        /// guiddoc.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/DeleteReference/{guidempresa}/{guiddoc}?guids={guids}")]
        Stream DeleteReference(string guidempresa, string guiddoc, string guids);

        [OperationContract]
        [WebGet(UriTemplate = "/GetStorageInfo/{guidempresa}")]
        Stream GetStorageInfo(string guidempresa);
    }
}
