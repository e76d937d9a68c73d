// Stand-in for the ContentManager library: one document to look up.
namespace ContentManager.Entities
{
    public class DocumentSearch
    {
        public string guidDocument { get; set; }

        public DBDocumentType dbDocumentType { get; set; }
    }
}
