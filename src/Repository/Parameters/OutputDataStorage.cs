/*
 * Storage summary for one company: its versions, its last engine update and a list of database
 * sizes.
 */
using System;
using System.Collections.Generic;

namespace AllaZa.Repository.Parameters
{
    public class OutputDataStorage
    {
        public string guidCompany { get; set; }
        public string addVersion { get; set; }
        public string providerVersion { get; set; }
        /// <summary>
        /// dbSizes is a list of object, so each entry has to be cast by whoever reads it.
        /// </summary>
        public List<Object> dbSizes { get; set; }
        public string lastEngineUpdate { get; set; }

    }
}
