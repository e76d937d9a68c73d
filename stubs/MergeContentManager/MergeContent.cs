// Stand-in for the MergeContentManager library: moves the stored files of one company to another.
using System;

namespace MergeContentManager
{
    public class MergeContent : IMergeContent
    {
        public bool moveContentDoc(string guidDestiny, string guidSource, string guidProcess, StorageType storageType)
        {
            throw new NotImplementedException("issue 8: merge");
        }
    }
}
