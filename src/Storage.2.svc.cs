using IStorageRestService;

namespace AllaZa
{

    public partial class Storage : IWebApiConfig
    {
    }
}
