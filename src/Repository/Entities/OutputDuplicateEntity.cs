/*
 * Property holder for a document guid and uuid with a list of older guids.
 */
using System.Collections.Generic;

namespace AllaZa.Repository.Entities
{
    public class OutputDuplicateEntity
    {
        public string guidDocument { get; set; }
        public string uuid { get; set; }
        public List<string> guidsOld { get; set; }
    }
}
