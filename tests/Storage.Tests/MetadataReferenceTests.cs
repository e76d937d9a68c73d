/*
 * Exercises the document metadata and reference endpoints. Each test creates its own company with
 * three FACTURA documents, so no test sees another's rows. Items builds field/value bodies, Find
 * reads one document back through GetDocuments, Relate links the first guid to the other two, and
 * References lists those links. Row fields in the answers come back in lower case (period,
 * notesapp, guiddocument) even when requested as Period or GuidDocument.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Document metadata and references (issue 5): application fields and references between
    /// CFDI documents of a new company (FACTURA documents live in its other_ databases).
    /// </summary>
    [Collection("service")]
    public class MetadataReferenceTests
    {
        private readonly ServiceFixture _service;

        public MetadataReferenceTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Only the stamp UUID varies; the issuer Rfc is fixed.
        /// </summary>
        private static string Cfdi(string uuid) =>
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Fecha=\"2024-01-10T09:00:00\" Total=\"116.00\">" +
            "<cfdi:Emisor Rfc=\"AAA010101AAA\"/><cfdi:Receptor Rfc=\"XAXX010101000\"/><cfdi:Complemento>" +
            "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"" + uuid + "\" FechaTimbrado=\"2024-01-10T09:00:00\"/>" +
            "</cfdi:Complemento></cfdi:Comprobante>";

        /// <summary>A new company holding three CFDI documents added through AddDocument; returns their guids.</summary>
        private string[] CompanyWithThree(out string company)
        {
            company = _service.CreateCompany();
            MultipartFormDataContent body = new MultipartFormDataContent();
            // The loop index becomes the UUID's first digit: i = 1 gives "11111111-1111-...", i =
            // 3 gives "31111111-1111-...". This yields three distinct UUIDs within the company.
            for (int i = 1; i <= 3; i++)
                body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Cfdi(i + "1111111-1111-4111-8111-111111111111"))), "file" + i, "cfdi" + i + ".xml");
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "AddDocument/" + company + "/FACTURA") { Content = body };
            request.Headers.Add("ApplicationType", "pruebas");
            HttpResponseMessage response = _service.Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The guids are read from each entry's uuidanexo field, in the order of the response
            // array.
            return ServiceFixture.Json(response).Select(d => (string)d["uuidanexo"]).ToArray();
        }

        /// <summary>
        /// Pairs consecutive arguments. For example, ("Period", "07", "Year", "2024") becomes
        /// [{Field: Period, Value: 07}, {Field: Year, Value: 2024}]. An odd count drops the last
        /// string, since 3 / 2 is 1.
        /// </summary>
        private static object Items(params string[] fieldValues) =>
            new { data = Enumerable.Range(0, fieldValues.Length / 2).Select(i => new { Field = fieldValues[2 * i], Value = fieldValues[2 * i + 1] }) };

        /// <summary>
        /// Asks for page 1 with 10 rows of type OTHER, filtered by a queryset naming GuidDocument
        /// with the one guid. The queryset is escaped because it travels in the query string. Only
        /// the first row is returned; an empty docs array makes the [0] indexer throw, so the test
        /// fails there.
        /// </summary>
        private JToken Find(string company, string guid, string columns) =>
            ServiceFixture.Json(_service.Get("GetDocuments/" + company + "/1/10/OTHER?columnas=" + columns + "&queryset=" +
                Uri.EscapeDataString("[{\"C\":\"GuidDocument\",\"V\":[\"" + guid + "\"],\"O\":0}]")))["docs"][0];

        /// <summary>Relates guids[0] to guids[1] and guids[2] through UpdateReference.</summary>
        private JToken Relate(string company, string[] guids) =>
            ServiceFixture.Json(_service.PostJson("UpdateReference/" + company, new
            {
                data = new[] { new { guid = guids[0], association = new[] { guids[1], guids[2] }, applicationtype = "pruebas", tipodoc = "FACTURA", fecha = "2024-05-01", comment = "relacion" } }
            }));

        private JToken References(string company, string guid) => ServiceFixture.Json(_service.Get("GetReference/" + company + "/" + guid));

        [Fact]
        public void UpdateMetadataChangesTheItemsSent()
        {
            string[] guids = CompanyWithThree(out string company);
            // Sends two items to the first document.
            JToken updated = ServiceFixture.Json(_service.PostJson("UpdateMetadata/" + company + "/" + guids[0], Items("Period", "07", "Year", "2024")));

            // Both counters equal the number of items sent, 2.
            Assert.Equal(2, (int)updated["metadataUpdate"]["created"]);
            Assert.Equal(2, (int)updated["metadataUpdate"]["updated"]);
            // Reading the document back confirms the values were stored, not only counted.
            JToken found = Find(company, guids[0], "GuidDocument,Period,Year");
            Assert.Equal("07", (string)found["period"]);
            Assert.Equal("2024", (string)found["year"]);
        }

        [Fact]
        public void UpdateMetadataWithAnItemOutsideTheListAnswers400()
        {
            string[] guids = CompanyWithThree(out string company);
            // RFCEmisor is not among the fields this endpoint accepts. The whole request answers
            // 400, and clientMessage ends with the offending field's name.
            HttpResponseMessage response = _service.PostJson("UpdateMetadata/" + company + "/" + guids[0], Items("Period", "07", "RFCEmisor", "XXX"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.EndsWith(": RFCEmisor", (string)ServiceFixture.Json(response)["clientMessage"]);
        }

        [Fact]
        public void AddMetadataUpdatesTheDocument()
        {
            string[] guids = CompanyWithThree(out string company);
            // AddMetadata targets the second document; one modification is reported for the single
            // item.
            JToken added = ServiceFixture.Json(_service.PostJson("AddMetadata/" + company + "/" + guids[1], Items("NotesApp", "revisado")));

            Assert.Equal(1, (int)added["resultados"]["modificado"]);
            Assert.Equal("revisado", (string)Find(company, guids[1], "GuidDocument,NotesApp")["notesapp"]);
        }

        [Fact]
        public void UpdateReferenceRelatesADocumentToTwo()
        {
            string[] guids = CompanyWithThree(out string company);
            // Relate answers an array with one entry per data element. createdrref counts the two
            // associations.
            JToken created = Relate(company, guids)[0];

            Assert.Equal(guids[0], (string)created["guiddoc"]);
            Assert.Equal(2, (int)created["createdrref"]);
            Assert.Equal("Created", (string)created["status"]);
        }

        [Fact]
        public void GetReferenceListsTheRows()
        {
            string[] guids = CompanyWithThree(out string company);
            Relate(company, guids);
            JArray rows = (JArray)References(company, guids[0]);

            // Both sides are sorted because the rows' order is not asserted, only their content.
            Assert.Equal(new[] { guids[1], guids[2] }.OrderBy(g => g), rows.Select(r => (string)r["related"]).OrderBy(g => g));
            Assert.All(rows, r => Assert.Equal(guids[0], (string)r["guid"]));
            Assert.All(rows, r => Assert.Equal("relacion", (string)r["comment"]));
        }

        [Fact]
        public void GetDatasAssociatedReturnsTheRelatedDocuments()
        {
            string[] guids = CompanyWithThree(out string company);
            Relate(company, guids);
            // Returns the documents related to guidAssociated, paged by pag and rpp; cant is the
            // total count. An empty queryset applies no filter.
            JToken found = ServiceFixture.Json(_service.PostJson("GetDatasAssociated/" + company, new
            {
                guidAssociated = guids[0], tipodoc = "OTHER", columnas = "GuidDocument,UUID", queryset = "[]", pag = 1, rpp = 10
            }));

            Assert.Equal(2, (int)found["cant"]);
            Assert.Equal(new[] { guids[1], guids[2] }.OrderBy(g => g), found["docs"].Select(d => (string)d["guiddocument"]).OrderBy(g => g));

            // Descending on two columns: the dates are equal, so the guids decide, highest first.
            JToken sorted = ServiceFixture.Json(_service.PostJson("GetDatasAssociated/" + company, new
            {
                guidAssociated = guids[0], tipodoc = "OTHER", columnas = "GuidDocument,Fecha", queryset = "[{\"C\":[\"Fecha\",\"GuidDocument\"],\"S\":\"D\"}]", pag = 1, rpp = 10
            }));
            // StringComparer.Ordinal orders by character code, so the expected order does not
            // depend on the test machine's culture.
            Assert.Equal(new[] { guids[1], guids[2] }.OrderByDescending(g => g, StringComparer.Ordinal), sorted["docs"].Select(d => (string)d["guiddocument"]));
        }

        [Fact]
        public void DeleteReferenceRemovesOne()
        {
            string[] guids = CompanyWithThree(out string company);
            Relate(company, guids);
            // The guids query parameter names the related document to unlink. Only guids[1] is
            // sent, so the link to guids[2] must survive.
            JToken deleted = ServiceFixture.Json(_service.Send(HttpMethod.Delete, "DeleteReference/" + company + "/" + guids[0] + "?guids=" + guids[1]));

            Assert.Equal(1, (int)deleted["deleted"]);
            Assert.Equal(guids[2], (string)Assert.Single(References(company, guids[0]))["related"]);
        }

        [Fact]
        public void AnUnknownDocumentAnswers204()
        {
            // The company exists, so only the document is unknown. All three endpoints answer 204
            // for it rather than an error status.
            CompanyWithThree(out string company);
            string unknown = Guid.NewGuid().ToString();

            Assert.Equal(HttpStatusCode.NoContent, _service.PostJson("UpdateMetadata/" + company + "/" + unknown, Items("Period", "07")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, _service.PostJson("AddMetadata/" + company + "/" + unknown, Items("Period", "07")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, _service.Get("GetReference/" + company + "/" + unknown).StatusCode);
        }
    }
}
