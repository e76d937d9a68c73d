/*
 * Tests MergeCompanies with two fresh companies. It adds CFDI documents through AddDocument and
 * links A's two documents with UpdateReference, then merges A into B. A MySQL table lock on B's
 * Documents table holds the first merge open, so a second request can be seen rejected with
 * ERROR_MERGE. After unlocking, the test polls GetPercentage until the process ends. It then
 * checks that B serves A's files and reference, and that B's own document with the shared UUID now
 * answers 400.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using DigitalStorage.SQL.QM.Execution;
using DSLCommon.ErrorHandling;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Merge of two companies (issue 8): A (two documents, one reference) into B (one document with
    /// the UUID of A's second one).
    /// </summary>
    [Collection("service")]
    public class MergeTests
    {
        private readonly ServiceFixture _service;

        public MergeTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Builds a minimal CFDI whose issuer Rfc and stamp UUID vary. The UUID is what ties a2 to
        /// B's document in the test below.
        /// </summary>
        private static string Cfdi(string rfc, string uuid) =>
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Fecha=\"2024-01-10T09:00:00\" Total=\"116.00\">" +
            "<cfdi:Emisor Rfc=\"" + rfc + "\" Nombre=\"Emisor\"/><cfdi:Receptor Rfc=\"XAXX010101000\"/><cfdi:Complemento>" +
            "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"" + uuid + "\" FechaTimbrado=\"2024-01-10T09:00:00\"/>" +
            "</cfdi:Complemento></cfdi:Comprobante>";

        /// <summary>Adds the documents to the company (AddDocument, FACTURA) and returns their guids.</summary>
        private string[] Add(string company, params string[] xmls)
        {
            MultipartFormDataContent body = new MultipartFormDataContent();
            // Each XML goes as its own multipart part (file0, file1, ...), so one request adds
            // every document.
            for (int i = 0; i < xmls.Length; i++)
                body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(xmls[i])), "file" + i, "cfdi" + i + ".xml");
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "AddDocument/" + company + "/FACTURA") { Content = body };
            request.Headers.Add("ApplicationType", "pruebas");
            HttpResponseMessage response = _service.Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The test later compares docsA[0] with a1's content, so it relies on the response
            // array coming back in upload order.
            return ServiceFixture.Json(response).Select(d => (string)d["uuidanexo"]).ToArray();
        }

        /// <summary>
        /// The destination guid goes both in the route and in the body, beside the source guid.
        /// </summary>
        private HttpResponseMessage Merge(string source, string destiny) =>
            _service.PostJson("MergeCompanies/" + destiny, new { guidSource = source, guidDestiny = destiny });

        [Fact]
        public void MergeBringsTheSourceDocumentsWithTheirFilesAndReferences()
        {
            string a = _service.CreateCompany(), b = _service.CreateCompany();
            // a1 gets its own random UUID, while a2 and B's document share uuid.
            string a1 = Cfdi("AAA010101AAA", Guid.NewGuid().ToString()), uuid = Guid.NewGuid().ToString(), a2 = Cfdi("BBB020202BBB", uuid);
            string[] docsA = Add(a, a1, a2);
            string docB = Add(b, Cfdi("CCC030303CCC", uuid)).Single();
            HttpResponseMessage reference = _service.PostJson("UpdateReference/" + a, new
            {
                data = new[] { new { guid = docsA[0], association = new[] { docsA[1] }, applicationtype = "pruebas", tipodoc = "FACTURA", fecha = "2024-01-10", comment = "merge" } }
            });
            // UpdateReference answers an array with one status per data entry. "Created" confirms
            // the reference exists before the merge, so the merge has a reference to carry over.
            Assert.Equal("Created", (string)ServiceFixture.Json(reference)[0]["status"]);

            string guidProcess;
            // The LOCK statement qualifies the table with its schema, so the connection needs no
            // default database.
            using (MySqlConnection conn = new MySqlConnection(SqlExecuter.Instance.CreateConnectionString("")))
            {
                // B's documents are held, so the first merge still runs when the second one is asked for.
                conn.Open();
                // A WRITE lock blocks every other session from reading or writing the table until
                // this same connection runs UNLOCK TABLES.
                new MySqlCommand("LOCK TABLES `other_" + b + "_metadata`.Documents WRITE", conn).ExecuteNonQuery();
                try
                {
                    HttpResponseMessage first = Merge(a, b);
                    Assert.Equal(HttpStatusCode.OK, first.StatusCode);
                    // The first call answers OK while the table is still locked, so the merge must
                    // finish in the background after the response. Its progress is tracked through
                    // GUID_PROCESS.
                    guidProcess = (string)ServiceFixture.Json(first)["GUID_PROCESS"];
                    HttpResponseMessage second = Merge(a, b);
                    Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
                    Assert.Equal((int)ADDERRORCODE.ERROR_MERGE, (int)ServiceFixture.Json(second)["code"]);
                }
                finally
                {
                    // Unlocking in finally lets the background merge proceed even when an
                    // assertion above fails. Otherwise the lock would last until the connection
                    // closes.
                    new MySqlCommand("UNLOCK TABLES", conn).ExecuteNonQuery();
                }
            }

            JToken progress;
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 500 ms and stops when progress leaves 0..99 or after one minute. A
            // missing progress value is null, which fails both comparisons and ends the loop, so
            // the assertion below then fails.
            do
            {
                Thread.Sleep(500);
                progress = ServiceFixture.Json(_service.Get("GetPercentage/" + guidProcess));
            }
            while ((int?)progress["progress"] >= 0 && (int?)progress["progress"] < 100 && watch.Elapsed < TimeSpan.FromMinutes(1));
            Assert.Equal(100, (int?)progress["progress"]);
            // Both counters are 2, matching A's two documents.
            Assert.Equal(2, (int)progress["processFilesAux"]);
            Assert.Equal(2, (int)progress["countRegisters"]);

            // The files come back byte for byte as uploaded, now under company B but with the
            // guids they had in A.
            Assert.Equal(a1, _service.Get("GetDocumentOneFile/" + b + "/" + docsA[0]).Content.ReadAsStringAsync().Result);
            Assert.Equal(a2, _service.Get("GetDocumentOneFile/" + b + "/" + docsA[1]).Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Get("GetDocumentOneFile/" + b + "/" + docB).StatusCode);
            Assert.Equal(docsA[1], (string)Assert.Single(ServiceFixture.Json(_service.Get("GetReference/" + b + "/" + docsA[0])))["related"]);
        }
    }
}
