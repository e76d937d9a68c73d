/*
 * Field-name and value pair whose value is untyped, so readers must cast it.
 */
using System;

namespace AllaZa.Repository.Parameters
{
    public class InputParameter
    {
        public string Field { get; set; }
        public Object Value { get; set; }
    }
}
