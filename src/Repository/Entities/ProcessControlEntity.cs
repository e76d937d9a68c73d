/*
 * Property holder for an rfc, a process guid, a start date and a JSON path.
 */
namespace AllaZa.Repository.Entities
{
    public class ProcessControlEntity
    {
        public string rfc { get; set; }
        public string guidProcess { get; set; }
        public string startDate { get; set; }
        public string pathJson { get; set; }
    }
}
