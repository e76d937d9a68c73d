/*
 * Validates an XmlDocument's text against its schema through ValidateDocumentSchema. On any schema
 * error it throws a StorageException marked as a bad request in the document category. On success
 * it returns the validator's response with xmlValid set to the document text.
 */
using System;
using System.Xml;
using DSLCommon;
using DSLCommon.ErrorHandling;
using AllaZa.Validator.Implement;

namespace AllaZa.CommonDC
{
    public class DocumentValidation
    {
        private XmlDocument _document;

        public DocumentValidation(XmlDocument document)
        {
            _document = document;
        }

        public ValidateXMLResponse validateDocument()
        {
            ValidateDocumentSchema validateDocumentSchema = new ValidateDocumentSchema();
            ValidateXMLResponse response = validateDocumentSchema.ValidaDocument(_document.InnerXml);

            if (response.HasError)
            {
                // Pipe characters are removed from the joined error text, and that one string is
                // used as both the exception message and the payload message.
                string errorMessage = response.GetErrorMessageFromArray(response.ErrorMessage).Replace("|","");
                
                StorageExceptionMsg exceptionMsg = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.NOT_VALID_XML,
                    message = errorMessage,
                    cause = "El documento no es válido con su esquema",
                    clientMessage = "El documento no cumple con su esquema",
                    type = StorageErrors.getDescription(AddErrorType.BADREQUEST),
                    category = StorageErrors.getDescription(AddErrorCategory.Document)
                };
                throw new StorageException(errorMessage, exceptionMsg);
            }
            // This line runs only when validation passed, so xmlValid holds exactly the text that
            // was checked.
            response.xmlValid = _document.InnerXml;

            return response;
        }
    }
}
