/*
 * Target schema versions for the DocumentMetadata and Content database types.
 */
namespace AllaZa.Repository.Parameters
{
    public class VersionSchemaDB
    {
        public double DocumentMetadata { get; set; }
        public double Content { get; set; }
    }
}
