/*
 * Checks the document operations of a new company: CFDI files are uploaded as multipart parts with
 * an ApplicationType header, then read back through searches (GET GetDocuments and POST GetDatas),
 * downloads (one file, a zip, a multipart answer), a replacement and a delete. CompanyWithTwo
 * uploads CfdiA and CfdiB and returns their guids in that order, and most tests index into that
 * array. Because CfdiA is dated January and CfdiB February, the sorted, paged searches know which
 * document must come back on page 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Documents (issue 4): add, search, download, replace and delete CFDI documents of a new company.
    /// FACTURA documents are kept in the company's other_ databases (tipodoc OTHER).
    /// </summary>
    [Collection("service")]
    public class DocumentTests
    {
        /// <summary>
        /// The requested columns come back with lower-case keys (guiddocument, uuid, rfcemisor,
        /// fecha).
        /// </summary>
        private const string Columns = "GuidDocument,UUID,RFCEmisor,Fecha";
        /// <summary>
        /// Sorting by Fecha with one row per page gives CfdiB on page 2 in ascending order and
        /// CfdiA on page 2 in descending order.
        /// </summary>
        private static readonly string CfdiA = Cfdi("AAA010101AAA", "2024-01-10T09:00:00", "11111111-1111-4111-8111-111111111111");
        private static readonly string CfdiB = Cfdi("BBB020202BBB", "2024-02-20T09:00:00", "22222222-2222-4222-8222-222222222222");

        private readonly ServiceFixture _service;

        public DocumentTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The date fills both Fecha and FechaTimbrado, and the UUID is the stamp that the service
        /// returns as uuid.
        /// </summary>
        private static string Cfdi(string rfc, string fecha, string uuid) =>
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Fecha=\"" + fecha + "\" Total=\"116.00\">" +
            "<cfdi:Emisor Rfc=\"" + rfc + "\" Nombre=\"Emisor\"/><cfdi:Receptor Rfc=\"XAXX010101000\"/><cfdi:Complemento>" +
            "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"" + uuid + "\" FechaTimbrado=\"" + fecha + "\"/>" +
            "</cfdi:Complemento></cfdi:Comprobante>";

        /// <summary>
        /// Part i is named "file" + i with file name "cfdi" + i + ".xml", so the parts keep the
        /// order of the arguments.
        /// </summary>
        private static MultipartFormDataContent Parts(params string[] xmls)
        {
            MultipartFormDataContent body = new MultipartFormDataContent();
            for (int i = 0; i < xmls.Length; i++)
                body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(xmls[i])), "file" + i, "cfdi" + i + ".xml");
            return body;
        }

        /// <summary>
        /// Blocks on the send and adds the ApplicationType header to this request alone.
        /// </summary>
        private HttpResponseMessage Post(string url, HttpContent body)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = body };
            request.Headers.Add("ApplicationType", "pruebas");
            return _service.Client.SendAsync(request).Result;
        }

        /// <summary>A new company holding CfdiA and CfdiB; returns their guids in that order.</summary>
        private string[] CompanyWithTwo(out string company, string operation = "AddDocument")
        {
            company = _service.CreateCompany();
            // The operation argument lets AddDocumentsAddsEveryPart reuse this setup for
            // AddDocuments.
            HttpResponseMessage response = Post(operation + "/" + company + "/FACTURA", Parts(CfdiA, CfdiB));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The guids keep the order of the response entries, which AddDocumentAnswersEachPart
            // shows to follow the order of the parts.
            return ServiceFixture.Json(response).Select(d => (string)d["uuidanexo"]).ToArray();
        }

        /// <summary>
        /// pag and rpp are strings so a test can send a page that is not a number; the queryset is
        /// URL-escaped here, so callers pass plain JSON.
        /// </summary>
        private JToken GetDocuments(string company, string pag, string rpp, string queryset) =>
            ServiceFixture.Json(_service.Get("GetDocuments/" + company + "/" + pag + "/" + rpp + "/OTHER?columnas=" + Columns +
                "&queryset=" + Uri.EscapeDataString(queryset)));

        private byte[] Download(string company, string guid) =>
            _service.Get("GetDocumentOneFile/" + company + "/" + guid).Content.ReadAsByteArrayAsync().Result;

        [Fact]
        public void AddDocumentAnswersEachPart()
        {
            string company = _service.CreateCompany();
            HttpResponseMessage response = Post("AddDocument/" + company + "/FACTURA", Parts(CfdiA, CfdiB));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JArray docs = (JArray)ServiceFixture.Json(response);
            // The uuid of each entry is the stamp of the matching part, in the order of the parts.
            Assert.Equal(new[] { "11111111-1111-4111-8111-111111111111", "22222222-2222-4222-8222-222222222222" }, docs.Select(d => (string)d["uuid"]));
            // Each uuidanexo must parse as a Guid, and each timestamp must be 19 characters long,
            // as many as 2024-01-10T09:00:00.
            Assert.All(docs, d => Assert.True(Guid.TryParse((string)d["uuidanexo"], out _) && ((string)d["timestamp"]).Length == 19));
        }

        [Fact]
        public void AddDocumentsAddsEveryPart()
        {
            Assert.Equal(2, CompanyWithTwo(out _, "AddDocuments").Length);
        }

        [Fact]
        public void AddDocumentWithAnEmptyMultipartBodyAnswers400()
        {
            string company = _service.CreateCompany();
            // The body holds only the closing boundary, so it is valid multipart with no parts at
            // all, and the service answers 400.
            HttpContent noParts = new StringContent("--b--\r\n");
            noParts.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=b");
            HttpResponseMessage response = Post("AddDocument/" + company + "/FACTURA", noParts);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public void GetDocumentsFiltersCountsAndPages()
        {
            string[] guids = CompanyWithTwo(out string company);

            // A filter entry names a column (C), its values (V) and an operator (O, here 0); only
            // CfdiB has this emitter RFC.
            JToken byRfc = GetDocuments(company, "1", "10", "[{\"C\":\"RFCEmisor\",\"V\":[\"BBB020202BBB\"],\"O\":0}]");
            Assert.Equal(1, (int)byRfc["cant"]);
            Assert.Equal(guids[1], (string)byRfc["docs"][0]["guiddocument"]);
            Assert.Equal("22222222-2222-4222-8222-222222222222", (string)byRfc["docs"][0]["uuid"]);

            // An empty queryset matches both documents.
            Assert.Equal(2, (int)GetDocuments(company, "1", "10", "[]")["cant"]);
            // A sort entry lists its columns in C and its direction in S ("A" ascending); with one
            // row per page, page 2 holds the later, February document.
            JToken second = GetDocuments(company, "2", "1", "[{\"C\":[\"Fecha\"],\"S\":\"A\"}]");
            // cant stays 2 on a one-row page because it counts every match.
            Assert.Equal(2, (int)second["cant"]);
            Assert.Equal("BBB020202BBB", (string)Assert.Single(second["docs"])["rfcemisor"]);
        }

        [Fact]
        public void GetDocumentsWithAnUnknownTagOrPageAnswers400()
        {
            string company = _service.CreateCompany();

            // An unknown column and a page that is not a number each answer 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Get("GetDocuments/" + company + "/1/10/OTHER?columnas=NoExiste&queryset=%5B%5D").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Get("GetDocuments/" + company + "/uno/10/OTHER?columnas=UUID&queryset=%5B%5D").StatusCode);
        }

        [Fact]
        public void GetDatasSearchesByPost()
        {
            string[] guids = CompanyWithTwo(out string company);

            // GetDatas takes the same fields as GetDocuments in a JSON body, with pag and rpp as
            // numbers.
            JToken found = ServiceFixture.Json(_service.PostJson("GetDatas/" + company, new
            {
                tipodoc = "OTHER", columnas = Columns, pag = 1, rpp = 10,
                queryset = "[{\"C\":\"RFCEmisor\",\"V\":[\"AAA010101AAA\"],\"O\":0}]"
            }));
            Assert.Equal(1, (int)found["cant"]);
            Assert.Equal(guids[0], (string)found["docs"][0]["guiddocument"]);

            // "D" sorts descending, so page 2 of one row holds the January document, CfdiA.
            JToken second = ServiceFixture.Json(_service.PostJson("GetDatas/" + company, new
            {
                tipodoc = "OTHER", columnas = Columns, pag = 2, rpp = 1, queryset = "[{\"C\":[\"Fecha\"],\"S\":\"D\"}]"
            }));
            Assert.Equal(2, (int)second["cant"]);
            Assert.Equal(guids[0], (string)Assert.Single(second["docs"])["guiddocument"]);
        }

        [Fact]
        public void GetTagListListsTheTagsOfAType()
        {
            string company = _service.CreateCompany();
            // The type is given in lower case here, and each tag name comes back under etiqueta.
            HttpResponseMessage response = _service.Get("GetTagList/" + company + "/factura");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string[] tags = ServiceFixture.Json(response).Select(t => (string)t["etiqueta"]).ToArray();
            Assert.Contains("RFCEmisor", tags);
            Assert.Contains("GuidDocument", tags);
            // The list holds the columns of the type, such as RFCEmisor and GuidDocument, but not
            // GuidCertificate.
            Assert.DoesNotContain("GuidCertificate", tags);
        }

        [Fact]
        public void GetDocumentOneFileReturnsTheBytesSent()
        {
            string[] guids = CompanyWithTwo(out string company);
            HttpResponseMessage response = _service.Get("GetDocumentOneFile/" + company + "/" + guids[0]);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(CfdiA, response.Content.ReadAsStringAsync().Result);
            // The attachment is named after the document guid with an .xml extension.
            Assert.Contains(guids[0] + ".xml", response.Content.Headers.GetValues("Content-Disposition").Single());
        }

        [Fact]
        public void GetDocumentsZipFileHoldsBoth()
        {
            string[] guids = CompanyWithTwo(out string company);
            // The guids go comma-separated in one query value, and each zip entry is named
            // <guid>.xml.
            HttpResponseMessage response = _service.Get("GetDocumentsZipFile/" + company + "?guids=" + string.Join(",", guids));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (ZipFile zip = ZipFile.Read(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                Assert.Equal(2, zip.Count);
                MemoryStream a = new MemoryStream();
                zip[guids[0] + ".xml"].Extract(a);
                Assert.Equal(CfdiA, Encoding.UTF8.GetString(a.ToArray()));
            }
            // A listed name that is not a guid, quote included, is left out like an unknown guid.
            HttpResponseMessage named = _service.Get("GetDocumentsZipFile/" + company + "?guids=" + string.Join(",", guids) + "," + Uri.EscapeDataString("it's"));
            Assert.Equal(HttpStatusCode.OK, named.StatusCode);
            Assert.Equal(2, ZipFile.Read(new MemoryStream(named.Content.ReadAsByteArrayAsync().Result)).Count);
        }

        [Fact]
        public void GetDocumentsFilesAnswersMultipartWithBoth()
        {
            string[] guids = CompanyWithTwo(out string company);
            HttpResponseMessage response = _service.Get("GetDocumentsFiles/" + company + "?query=" + string.Join(",", guids));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("multipart/mixed", response.Content.Headers.ContentType.MediaType);
            // The boundary is fixed in the code and not named in the header.
            string[] parts = response.Content.ReadAsStringAsync().Result.Split(new[] { "------NUEVO ARCHIVO----" }, StringSplitOptions.None);
            // Three markers split the body into four pieces: the text before the first marker, the
            // two documents and the text after the last.
            Assert.Equal(4, parts.Length);
            // The order of the two documents in the answer is not checked.
            Assert.Contains(CfdiA, parts[1] + parts[2]);
            Assert.Contains(CfdiB, parts[1] + parts[2]);
        }

        [Fact]
        public void GetDocumentTypeListListsTheStoredTypes()
        {
            CompanyWithTwo(out string company);
            JToken types = ServiceFixture.Json(_service.Get("GetDocumentTypeList/" + company));

            // Only FACTURA documents were stored, so the list holds that single type.
            Assert.Equal("FACTURA", (string)Assert.Single(types)["code"]);
        }

        [Fact]
        public void UpdateDocumentReplacesTheFile()
        {
            string[] guids = CompanyWithTwo(out string company);
            string replacement = Cfdi("CCC030303CCC", "2024-03-30T09:00:00", "33333333-3333-4333-8333-333333333333");
            // The replacement keeps the document's guid but carries a new emitter, date and stamp.
            HttpResponseMessage response = Post("UpdateDocument/" + company + "/" + guids[0] + "/FACTURA", Parts(replacement));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The answer carries the stamp of the new file, and the download below returns the new
            // bytes.
            Assert.Equal("33333333-3333-4333-8333-333333333333", (string)ServiceFixture.Json(response)["uuid"]);
            Assert.Equal(replacement, Encoding.UTF8.GetString(Download(company, guids[0])));
        }

        [Fact]
        public void UpdateDocumentValidatesAgainstTheSchema()
        {
            string[] guids = CompanyWithTwo(out string company);
            // The schema is written into App_Data/xsd, where the uploaded document names it by
            // file name in xsi:schemaLocation; its Diot element requires an Rfc attribute.
            File.WriteAllText(Path.Combine("App_Data", "xsd", "diot-test.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:diot-test\" elementFormDefault=\"qualified\">" +
                "<xs:element name=\"Diot\"><xs:complexType><xs:attribute name=\"Rfc\" type=\"xs:string\" use=\"required\"/></xs:complexType></xs:element></xs:schema>");
            // {0} is filled with the attribute text, empty for the invalid case.
            string diot = "<Diot xmlns=\"urn:diot-test\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:diot-test diot-test.xsd\" {0}/>";

            // Without Rfc the document breaks the schema, giving 400 with code 8.
            HttpResponseMessage invalid = Post("UpdateDocument/" + company + "/" + guids[0] + "/DIOT", Parts(string.Format(diot, "")));
            Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
            Assert.Equal(8, (int)ServiceFixture.Json(invalid)["code"]);
            // With Rfc present the same replacement is accepted, and the document is now of type
            // DIOT.
            Assert.Equal(HttpStatusCode.OK, Post("UpdateDocument/" + company + "/" + guids[0] + "/DIOT", Parts(string.Format(diot, "Rfc=\"AAA010101AAA\""))).StatusCode);

            // A schema whose prefix is not xs validates the same way.
            File.WriteAllText(Path.Combine("App_Data", "xsd", "diot-prefix.xsd"),
                "<xsd:schema xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:diot-prefix\" elementFormDefault=\"qualified\">" +
                "<xsd:element name=\"Diot\"><xsd:complexType><xsd:attribute name=\"Rfc\" type=\"xsd:string\" use=\"required\"/></xsd:complexType></xsd:element></xsd:schema>");
            // Replacing diot-test changes both the namespace and the schema file the document
            // points to.
            Assert.Equal(HttpStatusCode.OK, Post("UpdateDocument/" + company + "/" + guids[0] + "/DIOT", Parts(string.Format(diot.Replace("diot-test", "diot-prefix"), "Rfc=\"AAA010101AAA\""))).StatusCode);
        }

        [Fact]
        public void DeleteDocumentRemovesIt()
        {
            string[] guids = CompanyWithTwo(out string company);
            HttpResponseMessage response = _service.Send(HttpMethod.Delete, "DeleteDocument/" + company + "/" + guids[0]);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The delete answers its result as the text "delete ok".
            Assert.Equal("delete ok", (string)ServiceFixture.Json(response)["result"]);
            // The deleted document's download answers 400, while the other one is still served.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Get("GetDocumentOneFile/" + company + "/" + guids[0]).StatusCode);
            Assert.Equal(HttpStatusCode.OK, _service.Get("GetDocumentOneFile/" + company + "/" + guids[1]).StatusCode);
        }

        [Fact]
        public void InsertContentLoadsTheDocsFolder()
        {
            string company = _service.CreateCompany();
            // InsertContent loads what it finds in App_Data/index/<company>/docs, which this test
            // fills by hand.
            string docs = Directory.CreateDirectory(Path.Combine("App_Data", "index", company, "docs")).FullName;
            foreach (string xml in new[] { CfdiA, CfdiB })
            {
                // Each file wraps a raw CFDI in a Metadata element that gives a new GuidDocument
                // and the FACTURA type; the extension is written in capitals.
                File.WriteAllText(Path.Combine(docs, Guid.NewGuid() + ".XML"),
                    "<Metadata GuidDocument=\"" + Guid.NewGuid() + "\" Type=\"FACTURA\"><Document><Document Type=\"XML\">" + xml + "</Document></Document></Metadata>");
            }
            HttpResponseMessage response = _service.Send(HttpMethod.Post, "InsertContent/" + company);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // goodInserts counts the files loaded, one per document written above.
            Assert.Equal(2, (int)ServiceFixture.Json(response)["goodInserts"]);
        }
    }
}
