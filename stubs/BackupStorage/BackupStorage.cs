// Stand-in for the BackupStorage library: backs up a company's databases into one file.
using System;

namespace BackupStorage
{
    public class BackupStorage
    {
        public void backupProcess(string guidCompany, string guidProcess, string backupName, bool backupFSD, bool backupFSO)
        {
            throw new NotImplementedException("issue 6: backup and restore");
        }
    }
}
