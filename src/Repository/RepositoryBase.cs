/*
 * Shared base for repositories: holds one DataContext tagged with the company GUID, plus a
 * parameter list that subclasses refill before each stored-procedure call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AllaZa.SQLQM;

namespace AllaZa.Repository
{
    public class RepositoryBase
    {
        protected DataContext dataContext;

        protected List<IDataParameter> spParams;

        public RepositoryBase(string GuidEmpresa = "")
        {
            dataContext = new DataContext();
            this.dataContext.GuidEmpresa = GuidEmpresa;
        }

        public bool existDBDirectory()
        {
            // count(1) always returns exactly one row, so the result is true only when a database
            // named DB_Directory exists on the server reached through the MASTER connection.
            string sqlSelect = "select count(1) as Existe from sys.databases where Name = 'DB_Directory'";
            var result = dataContext.ExecuteQueryText(sqlSelect, "MASTER");
            return result.Rows.Count > 0 && Convert.ToInt32(result.Rows[0]["Existe"]) > 0;
        }
    }
}
