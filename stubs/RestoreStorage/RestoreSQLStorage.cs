// Stand-in for the RestoreStorage library: restores a company's databases from a backup file.
using System;

namespace RestoreStorage
{
    public class RestoreSQLStorage
    {
        public bool extractFile(string backupName, string destFolder, bool overwrite)
        {
            throw new NotImplementedException("issue 6: backup and restore");
        }

        public string getContentFile(string path)
        {
            throw new NotImplementedException("issue 6: backup and restore");
        }

        public void restoreSQL(string guidProcess, string guidCompany, string backupName, bool isMandatory)
        {
            throw new NotImplementedException("issue 6: backup and restore");
        }
    }
}
