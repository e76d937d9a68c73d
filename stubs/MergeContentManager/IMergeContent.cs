// Stand-in for the MergeContentManager library: moves the stored files of one company to another.
namespace MergeContentManager
{
    public interface IMergeContent
    {
        bool moveContentDoc(string guidDestiny, string guidSource, string guidProcess, StorageType storageType);
    }
}
