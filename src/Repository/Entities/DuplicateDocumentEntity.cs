/*
 * Property holder linking a duplicate-record guid, a uuid and a document guid.
 */
namespace AllaZa.Repository.Entities
{
    public class DuplicateDocumentEntity
    {
        public string guidDuplicateDoc { get; set; }
        public string uuid { get; set; }
        public string guidDocument { get; set; }
    }
}
