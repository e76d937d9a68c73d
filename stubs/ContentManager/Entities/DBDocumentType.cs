// Stand-in for the ContentManager library: the content database of a document (document_ or other_).
namespace ContentManager.Entities
{
    public enum DBDocumentType
    {
        DOCUMENT,
        OTHER
    }
}
