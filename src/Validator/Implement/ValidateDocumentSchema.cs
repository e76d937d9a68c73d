/*
 * Validates an XML string against local XSD files, chosen by the file names given in the
 * document's schemaLocation attributes. ValidaDocument parses the string, then has
 * setXSDValidation add each matching schema from the configured folder to the reader settings, and
 * reads the whole string through a validating reader. Missing schema files and anything the
 * validation event handler adds go into the shared errors list, which is joined into one response
 * error. Any exception instead adds error code "12021" to the response and writes a log entry.
 */
using SaciReferences.ConfigurationServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using DSLCommon;
using System.Linq;
using Validator.Base;
using System.Data.SqlClient;
using SaciLog;

namespace AllaZa.Validator.Implement
{
    public class ValidateDocumentSchema : ValidatorDouments
    {

        /// <summary>
        /// Messages of the last call.
        /// </summary>
        public List<String> errors;


        public ValidateDocumentSchema()
        {
            this.errors = new List<String>();
        }

        /// <summary>
        /// Returns the live list, not a copy, so the next ValidaDocument call clears and refills
        /// what an earlier caller holds.
        /// </summary>
        public List<string> getErrors()
        {
            return this.errors;
        }

        public ValidateXMLResponse ValidaDocument(string xml)
        {
            // Clearing first keeps messages from a previous document out of this result.
            this.errors.Clear();
            res = new ValidateXMLResponse();
            MemoryStream modifiedxml = new MemoryStream();
            XmlDocument docFixed = new XmlDocument();
            docFixed.XmlResolver = null;



            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new ValidationEventHandler(this.configDocument_ValidationEventHandler);
                // Parsing into an XmlDocument first lets the schemaLocation attributes be queried;
                // malformed XML throws here and is reported as "12021".
                docFixed.LoadXml(xml);
                byte[] data = Encoding.UTF8.GetBytes(xml);
                modifiedxml.Write(data, 0, data.Length);
                modifiedxml.Seek(0, SeekOrigin.Begin);

                // Schemas must be registered before XmlReader.Create, because the reader works
                // from its own copy of the settings.
                setXSDValidation(settings, docFixed);

                XmlReader readerComplete = XmlReader.Create(new StringReader(xml), settings);

                // The loop body is empty on purpose: reading every node is what triggers schema
                // validation.
                while (readerComplete.Read())
                {
                }

                // A document with three messages yields a single error such as "a, b, c", not
                // three errors.
                if (this.errors.Count() > 0)
                {
                    res.AddError(String.Join(", ", this.errors.ToArray()));

                }

            }

            catch (Exception ex)
            {
                this.errors.Add(ex.Message);
                res.AddError("12021");
                Logger.Write(new LogEntry(xml +"|"+ ex.Message, "ExceptionHandling", 1, 1, TraceEventType.Error, "ValidaDocument", null));
            }

            return res;
        }


        private void setXSDValidation(XmlReaderSettings settings, XmlDocument docFixed)
        {

            ConfigurationClient clientConfigServices = new ConfigurationClient();
            string PathXSD = clientConfigServices.GetValue("DigitalStorage", "AppSettings", "PathXSD");

            // Validation
            XmlNodeList nodeList = null;
            // Matching on local-name() finds schemaLocation in any namespace or prefix, on any
            // element.
            nodeList = docFixed.SelectNodes("//@*[local-name()='schemaLocation']");

            if (nodeList != null)
            {
                if (nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                    {

                        if (node != null)
                        {
                            // The attribute holds namespace and location pairs separated by
                            // whitespace; all whitespace is turned into spaces so that Split
                            // yields single tokens, and empty tokens never end in ".xsd".
                            string[] nodeValues = node.Value.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Split(' ');

                            foreach (string item in nodeValues)
                            {
                                if (item.EndsWith(".xsd"))
                                {
                                    string xsdFileName = Regex.Replace(item, @"(.*[/\\:])", "");
                                    string xsdFilePath = PathXSD + xsdFileName;

                                    if (File.Exists(xsdFilePath))
                                    {
                                        // Se adiciona validación XSD
                                        XmlDocument doc = new XmlDocument();
                                        doc.Load(xsdFilePath);
                                        // The root element is the schema whatever its prefix; without
                                        // targetNamespace the schema has no namespace ("").
                                        string nameSpace = doc.DocumentElement.GetAttribute("targetNamespace");
                                        // Only the first schema found for a namespace is added;
                                        // later files with the same targetNamespace are skipped.
                                        if (!settings.Schemas.Contains(nameSpace))
                                        {
                                            settings.Schemas.Add(nameSpace, xsdFilePath);
                                        }
                                    }
                                    else
                                    {
                                        // A missing file does not stop validation; the message is
                                        // added to errors and reported with the other errors.
                                        errors.Add("Validación incompleta - El archivo " + xsdFileName + " no existe en la carpeta local");
                                    }

                                }

                            }
                        }
                    }
                }
            }
        }
    }
}
