/*
 * Field-name and value pair whose field and value are both strings.
 */
namespace AllaZa.Repository.Parameters
{
    public class MetadataParameter
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
