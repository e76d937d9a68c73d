/*
 * Field-name and value pair with an untyped object value for results.
 */
namespace AllaZa.Repository.Parameters
{
    public class OutPutParameter
    {
        public string Field { get; set; }
        public object Value { get; set; }

    }
}
