/*
 * Company record holding its guid, name, alias, rfc, version and timestamp, and four database
 * names that cross document or other with metadata or content. Every member is a string, including
 * version and timestamp.
 */
namespace AllaZa.Repository.Parameters
{
    public class OutputDataCompany
    {
        public string guidCompany { get; set; }
        public string version { get; set; }
        public string nombreEmpresa { get; set; }
        public string dbDocumentMetadata { get; set; }
        public string dbDocumentContent { get; set; }
        public string dbOtherMetadata { get; set; }
        public string dbOtherContent { get; set; }
        public string timeStamp { get; set; }
        public string alias { get; set; }
        public string rfc { get; set; }
    }
}
