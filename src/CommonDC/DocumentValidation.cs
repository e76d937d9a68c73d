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

        /// <summary>
        /// Validates the XML against its schema. On success the raw XML is copied into xmlValid,
        /// and on failure it throws StorageException.
        /// </summary>
        public ValidateXMLResponse validateDocument()
        {
            ValidateDocumentSchema validateDocumentSchema = new ValidateDocumentSchema();
            ValidateXMLResponse response = validateDocumentSchema.ValidaDocument(_document.InnerXml);

            if (response.HasError)
            {
                // Pipe characters are stripped from the message before it is thrown.
                string errorMessage = response.GetErrorMessageFromArray(response.ErrorMessage).Replace("|","");
                
                StorageExceptionMsg exceptionMsg = new StorageExceptionMsg()
                {
                    code = ADDERRORCODE.LACK_PASSWORD,
                    message = errorMessage,
                    cause = "La empresa aún no está registrada en el directorio de base de datos",
                    clientMessage = "La empresa aún no se encuentra registrada en el ADD",
                    type = StorageErrors.getDescription(AddErrorType.LACK_PASSWORD),
                    category = StorageErrors.getDescription(AddErrorCategory.USER)
                };
                throw new StorageException(errorMessage, exceptionMsg);
            }
            response.xmlValid = _document.InnerXml;

            return response;
        }
    }
}
