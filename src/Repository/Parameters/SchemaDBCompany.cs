/*
 * One company database row: its template id, its name and its schema version.
 */
namespace AllaZa.Repository.Parameters
{
    public class SchemaDBCompany
    {
        public int idTemplate { get; set; }
        public string dbName { get; set; }
        public double schemaVersion { get; set; }
    }
}
