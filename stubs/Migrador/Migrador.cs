// Stand-in for the Migrador library: moves a company's Lucene index into its SQL databases.
using System;
using DSLCommon.Parameters;

namespace Migrador
{
    public partial class Migrador
    {
        public Migrador()
        {
        }

        public Migrador(InputDataMigrate data, string indexPath, string guidProcess, bool removeIndex)
        {
            throw new NotImplementedException("issue 7: migration");
        }

        public void Migrate(string guidProcess, bool isRestore)
        {
            throw new NotImplementedException("issue 7: migration");
        }

        public bool cancelMigrate(string guidCompany, string guidProcess)
        {
            throw new NotImplementedException("issue 7: migration");
        }
    }
}
