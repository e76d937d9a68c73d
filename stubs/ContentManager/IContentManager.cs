// Stand-in for the ContentManager library: reads and writes the file bytes of documents.
using System.Collections.Generic;
using System.IO;
using ContentManager.Entities;

namespace ContentManager
{
    public interface IContentManager
    {
        IEnumerable<ContentDocument> getContentDocs(string guidCompany, List<DocumentSearch> documents);

        bool writeContentDoc(string guidCompany, string guidDocument, string fileName, Stream content, string docType, string timestamp);

        bool deleteContentDoc(string guidCompany, string guidDocument, string docType, bool physical);
    }
}
