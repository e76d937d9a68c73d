/*
 * Property holder pairing a process guid with a JSON path and an existence flag.
 */
namespace AllaZa.Repository.Entities
{
    public class DuplicateDataEntity
    {
        public string guidProcess { get; set; }
        public string pathJson { get; set; }
        public bool existsJson { get; set; }
    }
}
