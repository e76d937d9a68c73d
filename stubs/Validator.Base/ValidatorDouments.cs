// Stand-in for the Validator.Base library: the base class of the XML schema validators.
using System.Xml.Schema;
using DSLCommon;

namespace Validator.Base
{
    public class ValidatorDouments
    {
        protected ValidateXMLResponse res;

        public ValidatorDouments()
        {
            res = new ValidateXMLResponse();
        }

        /// <summary>
        /// Records each schema error or warning in res.
        /// </summary>
        protected void configDocument_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            res.AddError(e.Message);
        }
    }
}
