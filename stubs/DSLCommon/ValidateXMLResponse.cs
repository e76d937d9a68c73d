// Stand-in for the DSLCommon library: the result of an XML schema validation.
using System.Collections.Generic;

namespace DSLCommon
{
    public class ValidateXMLResponse
    {
        public bool HasError { get; set; }
        public List<string> ErrorMessage { get; set; } = new List<string>();
        public string xmlValid { get; set; }

        public void AddError(string message)
        {
            ErrorMessage.Add(message);
            HasError = true;
        }

        public string GetErrorMessageFromArray(List<string> messages)
        {
            return messages == null ? string.Empty : string.Join(", ", messages);
        }
    }
}
