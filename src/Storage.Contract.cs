using IStorageRestService;
using System.IO;

namespace AllaZa
{

    public partial class Storage : IWebApiConfig
    {
        // Mono's WCF does not dispatch Task<Stream> operations: the contract's GetDocumentsFiles
        // returns the async method's result.
        Stream IWebApiConfig.GetDocumentsFiles(string guidempresa, string query)
        {
            return GetDocumentsFiles(guidempresa, query).Result;
        }
    }
}
