// Stand-in for the Migrador library: reads the ism.bak file of a Lucene index.
using System;
using System.Collections.Generic;

namespace Migrador.Helper
{
    public class ISMBakHelper
    {
        public ISMBakHelper(string pathToIsmBak)
        {
            throw new NotImplementedException("issue 7: migration");
        }

        public Dictionary<string, string> getMemberTagsNode2()
        {
            throw new NotImplementedException("issue 7: migration");
        }

        public string getISMNode(string name)
        {
            throw new NotImplementedException("issue 7: migration");
        }
    }
}
