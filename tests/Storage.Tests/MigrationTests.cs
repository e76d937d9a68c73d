/*
 * Tests MigrateData from an on-disk Lucene index into SQL. Index writes the files for a fresh
 * company, and Migrated runs a migration that answers only after it ends, returning the process
 * guid. Tests then read the outcome through GetDocuments, GetMigrationSummary, GetProcessLog and
 * GetLostReferences. From the four files, a and b are stored, c fails to parse, and d is reported
 * as a duplicate of a's UUID. Running starts a larger migration on a background task and opens a
 * second WebServiceHost to query while it runs. xUnit disposes each test instance, so Dispose
 * closes that host after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using DSLCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Migration of a Lucene index (issue 7). Each test lays out the index of a new company under
    /// App_Data/index/&lt;company&gt;: ism.bak and docs/ with a.xml and b.xml (two CFDIs), c.xml
    /// (malformed) and d.xml (another document with a.xml's UUID).
    /// </summary>
    [Collection("service")]
    public class MigrationTests : IDisposable
    {
        /// <summary>
        /// Shared by a.xml and d.xml, which makes d the duplicate.
        /// </summary>
        private const string UuidA = "aaaaaaaa-1111-4111-8111-111111111111";
        private readonly ServiceFixture _service;
        /// <summary>
        /// Set only by Running, so it stays null in the other tests.
        /// </summary>
        private WebServiceHost _second;

        public MigrationTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Serializes a Metadata envelope of type FACTURA around a Document. The Document's XML
        /// body is a minimal CFDI carrying the given UUID.
        /// </summary>
        private static string Doc(string guid, string uuid) => Serializer.SerializeObject(new Metadata
        {
            GuidDocument = guid, Type = MetadataType.FACTURA, Hash = "h", TimeStamp = DateTime.Now,
            Document = Serializer.GetXMLElement(Serializer.SerializeObject(new Document
            {
                Type = DocumentType.XML,
                Body = Serializer.GetXMLElement("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Fecha=\"2024-01-10T09:00:00\">" +
                    "<cfdi:Emisor Rfc=\"AAA010101AAA\"/><cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" " +
                    "UUID=\"" + uuid + "\"/></cfdi:Complemento></cfdi:Comprobante>")
            }))
        });

        /// <summary>A new company with its index; returns the guids of a.xml, b.xml and d.xml.</summary>
        private string[] Index(out string company, int more = 0)
        {
            company = _service.CreateCompany();
            // The paths are relative, so they resolve against the working directory of this
            // process, which also hosts the service.
            string docs = Path.Combine("App_Data", "index", company, "docs");
            Directory.CreateDirectory(docs);
            // ism.bak carries the company guid and its RFC member. The same RFC begins the
            // duplicates report name built in GetLostReferencesListsTheDuplicateAndKeepsItsFile.
            File.WriteAllText(Path.Combine("App_Data", "index", company, "ism.bak"),
                "<ism><guid>" + company + "</guid><members><member tag=\"RFC\">AAA010101AAA</member></members></ism>");
            string[] guids = { Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            File.WriteAllText(Path.Combine(docs, "a.xml"), Doc(guids[0], UuidA));
            File.WriteAllText(Path.Combine(docs, "b.xml"), Doc(guids[1], Guid.NewGuid().ToString()));
            // Truncated XML, so the migration cannot read it as a document.
            File.WriteAllText(Path.Combine(docs, "c.xml"), "<Metadata><GuidDocument>");
            File.WriteAllText(Path.Combine(docs, "d.xml"), Doc(guids[2], UuidA));
            // D4 pads the index to four digits, so i = 7 writes e0007.xml. With more = 150 the
            // index holds 154 files.
            for (int i = 0; i < more; i++)
                File.WriteAllText(Path.Combine(docs, "e" + i.ToString("D4") + ".xml"), Doc(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
            return guids;
        }

        private HttpResponseMessage Migrate(string company, string fuente = "lucene") =>
            _service.PostJson("MigrateData", new { fuente, destino = "sql", guidempresa = company, searchonbackupdirectory = false });

        private string Migrated(out string company, out string[] guids)
        {
            guids = Index(out company);
            // MigrateData answers only after the migration ends, so the summary and log can be
            // read right after.
            HttpResponseMessage response = Migrate(company);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (string)ServiceFixture.Json(response)["GUIDPROCESS"];
        }

        /// <summary>
        /// Starts the migration of a larger index and waits until GetExclusiveProcess shows it. Mono's
        /// WCF answers the requests of a host one at a time, so the calls made while MigrateData runs
        /// go to a second host of the service in this process (<paramref name="other"/>).
        /// </summary>
        private Task<HttpResponseMessage> Running(out string company, out JToken exclusive, out HttpClient other)
        {
            Index(out company, 150);
            // Binding port 0 lets the OS choose a free port. The listener is stopped at once so
            // the second host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Uri address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            listener.Stop();
            _second = new WebServiceHost(typeof(Storage), address);
            _second.Open();
            other = new HttpClient { BaseAddress = address };
            // Lambdas cannot capture out parameters, so the company goes through a local copy.
            string id = company;
            Task<HttpResponseMessage> migration = Task.Run(() => Migrate(id));
            HttpResponseMessage response;
            // Polls until the exclusive process appears or the migration finishes. Requiring OK
            // afterwards means a migration that ends before being seen fails the test.
            do
            {
                response = other.GetAsync("GetExclusiveProcess/" + company).Result;
            } while (response.StatusCode == HttpStatusCode.NoContent && !migration.IsCompleted);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            exclusive = ServiceFixture.Json(response);
            return migration;
        }

        public void Dispose()
        {
            // Closes the second host if Running opened one, freeing its port.
            _second?.Close();
        }

        [Fact]
        public void MigrateDataStoresTheGoodDocuments()
        {
            Assert.True(Guid.TryParse(Migrated(out string company, out string[] guids), out _));

            JToken found = ServiceFixture.Json(_service.Get("GetDocuments/" + company + "/1/10/OTHER?columnas=GuidDocument,UUID&queryset=%5B%5D"));
            // Only a and b are stored: c is malformed and d repeats a's UUID.
            Assert.Equal(2, (int)found["cant"]);
            Assert.Equal(new[] { guids[0], guids[1] }.OrderBy(g => g), found["docs"].Select(d => (string)d["guiddocument"]).OrderBy(g => g));
        }

        [Fact]
        public void MigrateDataFromAnotherSourceAnswers400()
        {
            HttpResponseMessage response = Migrate(_service.CreateCompany(), "oracle");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(712, (int)ServiceFixture.Json(response)["code"]);
        }

        [Fact]
        public void GetMigrationSummaryAnswersTheTotals()
        {
            string process = Migrated(out string company, out _);

            JToken summary = ServiceFixture.Json(_service.Get("GetMigrationSummary/" + company + "/" + process));
            // The totals come back as strings: 4 files read, 2 stored, and 2 errors (c and d).
            Assert.Equal(new[] { "4", "2", "2" }, new[] { (string)summary["totalDocs"], (string)summary["totalGood"], (string)summary["totalError"] });
        }

        [Fact]
        public void GetProcessLogWritesTheLog()
        {
            Migrated(out string company, out string[] guids);
            // razonsocial and version go in the query string. version and the ApplicationType
            // header both appear in the log's first line checked below.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "GetProcessLog/" + company + "/Migration?razonsocial=Prueba&version=1.0");
            request.Headers.Add("ApplicationType", "pruebas");
            HttpResponseMessage response = _service.Client.SendAsync(request).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string log = response.Content.ReadAsStringAsync().Result;
            // The header line joins the ApplicationType header value "pruebas" with the version
            // from the query string.
            Assert.Contains("BriteVex® pruebas Versión 1.0", log);
            Assert.Contains("Total de documentos convertidos con éxito        :          2", log);
            Assert.Contains("FACTURA                                 :          2", log);
            Assert.Contains("Total de documentos leídos: 4", log);
            Assert.Contains("c.xml", log);
            Assert.Contains("El archivo no es un documento válido", log);
            // The duplicate entry names the shared UUID; the next assertion checks it also names
            // d's guid.
            Assert.Contains("UUID duplicado " + UuidA, log);
            Assert.Contains(guids[2], log);
        }

        [Fact]
        public void GetLostReferencesListsTheDuplicateAndKeepsItsFile()
        {
            Migrated(out string company, out string[] guids);
            // While the report can't be written (a folder holds its name) the rows stay for a later call.
            DateTime start = (DateTime)CompanyTests.Scalar("SELECT FechaHoraInicio FROM DB_Directory.tb_ProcessControl WHERE GuidCompany = @guid", company);
            // The report name joins the RFC from ism.bak, the company guid, and the process start
            // time formatted yyyyMMddTHH-mm-ss. A directory created at that path keeps the file
            // from being written.
            string blocked = Path.Combine("App_Data", "index", "DuplicadosADD", "AAA010101AAA_" + company + "_" + start.ToString("yyyyMMddTHH-mm-ss") + ".json");
            Directory.CreateDirectory(blocked);
            // The call still answers the single duplicate, even though its file could not be
            // written.
            Assert.Single(ServiceFixture.Json(_service.Get("GetLostReferences/" + company + "/Migration")));
            Directory.Delete(blocked);

            // With the folder gone, this call writes the report file.
            HttpResponseMessage first = _service.Get("GetLostReferences/" + company + "/Migration");
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            JToken duplicate = Assert.Single(ServiceFixture.Json(first));
            Assert.Equal(UuidA, (string)duplicate["uuid"]);
            Assert.Equal(guids[0], (string)duplicate["guidDocument"]);
            Assert.Equal(guids[2], (string)Assert.Single(duplicate["guidsOld"]));

            // Exactly one report file exists for the company.
            string file = Assert.Single(Directory.GetFiles(Path.Combine("App_Data", "index", "DuplicadosADD"), "*" + company + "*.json"));
            // The file is overwritten with a marker value. The next call returning "from-file"
            // shows that, once the file exists, the answer comes from the file.
            File.WriteAllText(file, "[{\"uuid\":\"" + UuidA + "\",\"guidDocument\":\"" + guids[0] + "\",\"guidsOld\":[\"from-file\"]}]");
            Assert.Equal("from-file", (string)ServiceFixture.Json(_service.Get("GetLostReferences/" + company + "/Migration"))[0]["guidsOld"][0]);
        }

        [Fact]
        public void GetExclusiveProcessShowsARunningMigration()
        {
            Task<HttpResponseMessage> migration = Running(out string company, out JToken exclusive, out HttpClient other);

            // The exclusive process seen during the run is described as "Migración".
            Assert.Equal("Migración", (string)exclusive["description"]);
            // The guid seen while the migration ran equals the one MigrateData returns when it
            // ends.
            Assert.Equal((string)exclusive["guidProcess"], (string)ServiceFixture.Json(migration.Result)["GUIDPROCESS"]);
            // migration.Result above has already waited for the end of the migration, so no
            // exclusive process remains and the first host answers 204.
            Assert.Equal(HttpStatusCode.NoContent, _service.Get("GetExclusiveProcess/" + company).StatusCode);
        }

        [Fact]
        public void CancelMigrateStopsARunningMigration()
        {
            Task<HttpResponseMessage> migration = Running(out string company, out JToken exclusive, out HttpClient other);
            string process = (string)exclusive["guidProcess"];

            // The cancel goes through the second host because the first is busy answering
            // MigrateData.
            HttpResponseMessage cancel = other.PostAsync("CancelMigrate/" + company + "/" + process, new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
            Assert.True((bool)ServiceFixture.Json(cancel)["restore_response"]);
            // A cancelled migration still answers OK.
            Assert.Equal(HttpStatusCode.OK, migration.Result.StatusCode);
            int read = (int)ServiceFixture.Json(_service.Get("GetMigrationSummary/" + company + "/" + process))["totalDocs"];
            // At least one file was read, but fewer than all 154, so the migration stopped early.
            Assert.InRange(read, 1, 153);
            // Cancelling a process that has already ended answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Post, "CancelMigrate/" + company + "/" + process).StatusCode);
        }
    }
}
