/*
 * Drives the service's backup, restore and unzip operations over HTTP. Each test builds a new
 * company with two uploaded CFDI documents through BackedUpCompany, which also makes a backup and
 * returns only once that backup's process reports 100. Each long operation answers with a process
 * id, under a key that differs by endpoint (GUIDPROCESS, id_proceso, guidproceso), and WaitDone
 * polls GetPercentage with that id. The file assertions read App_Data relative to the test's
 * current directory, so they only pass when the service writes under that same directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Backup and restore (issue 6): zips in App_Data/index/respaldos, followed through GetPercentage.
    /// </summary>
    [Collection("service")]
    public class BackupRestoreTests
    {
        /// <summary>
        /// {0} is the emitter RFC and {1} the stamp UUID, filled with a new Guid on each call so no
        /// two uploads share a stamp. The text goes through string.Format, so any literal brace
        /// added to it must be doubled.
        /// </summary>
        private static readonly string Cfdi =
            "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Fecha=\"2024-01-10T09:00:00\" Total=\"116.00\">" +
            "<cfdi:Emisor Rfc=\"{0}\"/><cfdi:Receptor Rfc=\"XAXX010101000\"/><cfdi:Complemento>" +
            "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"{1}\" FechaTimbrado=\"2024-01-10T09:00:00\"/>" +
            "</cfdi:Complemento></cfdi:Comprobante>";

        /// <summary>
        /// xUnit hands the same fixture instance to every class in the "service" collection, and
        /// the tests of one collection do not run in parallel.
        /// </summary>
        private readonly ServiceFixture _service;

        public BackupRestoreTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// A new company holding two FACTURA documents, backed up as "bk-&lt;company&gt;"; returns the documents' guids.
        /// With annotated, the first gets NotesApp "revisado" and a reference to the second before the backup.
        /// </summary>
        private string[] BackedUpCompany(out string company, out string[] xmls, bool annotated = false)
        {
            company = _service.CreateCompany();
            // Two documents from different emitters, so each can be told apart after a restore.
            xmls = new[] { string.Format(Cfdi, "AAA010101AAA", Guid.NewGuid()), string.Format(Cfdi, "BBB020202BBB", Guid.NewGuid()) };
            MultipartFormDataContent body = new MultipartFormDataContent();
            for (int i = 0; i < xmls.Length; i++)
                body.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(xmls[i])), "file" + i, "cfdi" + i + ".xml");
            // Both files go in one multipart request; the ApplicationType header is set on this
            // request only.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "AddDocument/" + company + "/FACTURA") { Content = body };
            request.Headers.Add("ApplicationType", "pruebas");
            // The response is a JSON array with one entry per part, and uuidanexo is the guid that
            // every later call uses to name the document.
            string[] guids = ServiceFixture.Json(_service.Client.SendAsync(request).Result).Select(d => (string)d["uuidanexo"]).ToArray();
            // Guards the guids[0] and guids[1] indexing below and in the callers.
            Assert.Equal(2, guids.Length);
            if (annotated)
            {
                // Stores a NotesApp value on the first document, which
                // RestoreOntoAnotherCompanyNeedsIsMandatory later reads back from the target
                // company.
                Assert.Equal(HttpStatusCode.OK, _service.PostJson("AddMetadata/" + company + "/" + guids[0], new { data = new[] { new { Field = "NotesApp", Value = "revisado" } } }).StatusCode);
                // Relates the first document to the second, so the backup carries a reference that
                // GetReference can show after the restore.
                Assert.Equal(HttpStatusCode.OK, _service.PostJson("UpdateReference/" + company, new
                {
                    data = new[] { new { guid = guids[0], association = new[] { guids[1] }, applicationtype = "pruebas", tipodoc = "FACTURA", fecha = "2024-05-01", comment = "relacion" } }
                }).StatusCode);
            }
            // The backup name embeds the company guid, so backups of different tests never share a
            // zip.
            Backup(company, "bk-" + company);
            return guids;
        }

        private void Backup(string company, string name)
        {
            // Both backupFSD and backupFSO are requested, and the process id comes back under the
            // upper-case key GUIDPROCESS.
            HttpResponseMessage response = _service.PostJson("BackupCompany/" + company, new { backupName = name, backupFSD = true, backupFSO = true });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            WaitDone((string)ServiceFixture.Json(response)["GUIDPROCESS"]);
        }

        /// <summary>Polls GetPercentage until the process reaches 100 (or <paramref name="end"/>) and returns its last answer.</summary>
        private JToken WaitDone(string guidProcess, int end = 100)
        {
            // At most 120 polls 500 ms apart, so about one minute before the TimeoutException.
            for (int i = 0; i < 120; i++)
            {
                HttpResponseMessage response = _service.Get("GetPercentage/" + guidProcess);
                // An unknown process id fails at once here instead of polling until the timeout.
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                JToken progress = ServiceFixture.Json(response);
                // The match is exact: while waiting for 100, a process that ends at -1 keeps being
                // polled until the timeout, and while waiting for -1 a successful one does the
                // same.
                if ((int)progress["progress"] == end)
                    return progress;
                Thread.Sleep(500);
            }
            throw new TimeoutException("process " + guidProcess);
        }

        /// <summary>
        /// The anonymous type sends ismandatory under that same property name.
        /// </summary>
        private HttpResponseMessage Restore(string company, string name, bool ismandatory) =>
            _service.PostJson("RestoreCompany/" + company, new { backupname = name, ismandatory });

        /// <summary>
        /// Page 1 of 10 with an empty queryset ("[]" URL-encoded); cant is the total number of
        /// matches, not the size of the page, so it counts every document of the company.
        /// </summary>
        private int Count(string company) =>
            (int)ServiceFixture.Json(_service.Get("GetDocuments/" + company + "/1/10/OTHER?columnas=GuidDocument&queryset=%5B%5D"))["cant"];

        [Fact]
        public void BackupCompanyReachesOneHundredAndAnswersSql()
        {
            BackedUpCompany(out string company, out _);

            // The zip lands in App_Data/index/respaldos under the chosen name plus .zip.
            Assert.True(File.Exists(Path.Combine("App_Data", "index", "respaldos", "bk-" + company + ".zip")));
            Assert.Equal("sql", (string)ServiceFixture.Json(_service.Get("GetBackupType/" + company + "/bk-" + company))["backupType"]);
        }

        [Fact]
        public void RestoreCompanyBringsBackADeletedDocument()
        {
            string[] guids = BackedUpCompany(out string company, out string[] xmls);
            // Deleting after the backup leaves one document, so the count of 2 below can only come
            // from the restore.
            Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Delete, "DeleteDocument/" + company + "/" + guids[0]).StatusCode);
            Assert.Equal(1, Count(company));

            HttpResponseMessage response = Restore(company, "bk-" + company, false);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // processFilesAux in the final progress reports the two documents held by the backup.
            Assert.Equal(2, (int)WaitDone((string)ServiceFixture.Json(response)["id_proceso"])["processFilesAux"]);

            Assert.Equal(2, Count(company));
            // The restored file must match the uploaded XML exactly.
            Assert.Equal(xmls[0], _service.Get("GetDocumentOneFile/" + company + "/" + guids[0]).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RestoreOntoAnotherCompanyNeedsIsMandatory()
        {
            // annotated puts the metadata and the reference into the backup before restoring it
            // elsewhere.
            string[] guids = BackedUpCompany(out string source, out string[] xmls, true);
            string target = _service.CreateCompany();

            // Restoring one company's backup onto another answers 400 unless ismandatory is true.
            Assert.Equal(HttpStatusCode.BadRequest, Restore(target, "bk-" + source, false).StatusCode);
            HttpResponseMessage response = Restore(target, "bk-" + source, true);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            WaitDone((string)ServiceFixture.Json(response)["id_proceso"]);

            Assert.Equal(2, Count(target));
            Assert.Equal(xmls[1], _service.Get("GetDocumentOneFile/" + target + "/" + guids[1]).Content.ReadAsStringAsync().Result);
            // The queryset filters on GuidDocument equal to guids[0] (O 0), and the column comes
            // back under the lower-case key notesapp.
            Assert.Equal("revisado", (string)ServiceFixture.Json(_service.Get("GetDocuments/" + target + "/1/10/OTHER?columnas=GuidDocument,NotesApp&queryset=" +
                Uri.EscapeDataString("[{\"C\":\"GuidDocument\",\"V\":[\"" + guids[0] + "\"],\"O\":0}]")))["docs"][0]["notesapp"]);
            // The reference made before the backup survives as exactly one relation pointing at
            // the second document.
            Assert.Equal(guids[1], (string)Assert.Single(ServiceFixture.Json(_service.Get("GetReference/" + target + "/" + guids[0])))["related"]);
        }

        [Fact]
        public void UnzipBackupLaysOutTheFiles()
        {
            string[] guids = BackedUpCompany(out string company, out string[] xmls);
            // UnzipBackup takes no body and answers its process id under guidproceso.
            HttpResponseMessage response = _service.Send(HttpMethod.Post, "UnzipBackup/" + company + "/bk-" + company);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            WaitDone((string)ServiceFixture.Json(response)["guidproceso"]);

            // The zip is extracted into a folder named after the company beside the zips.
            string folder = Path.Combine("App_Data", "index", "respaldos", company);
            Assert.True(File.Exists(Path.Combine(folder, "controlDocument.json")));
            Assert.Contains(guids[0], File.ReadAllText(Path.Combine(folder, "docs", guids[0] + ".xml")));
            Assert.Equal(xmls[0], File.ReadAllText(Path.Combine(folder, "files", guids[0], guids[0] + ".xml")));

            // A zip that can't be read ends its process at -1.
            File.WriteAllText(Path.Combine("App_Data", "index", "respaldos", "broken-" + company + ".zip"), "not a zip");
            HttpResponseMessage broken = _service.Send(HttpMethod.Post, "UnzipBackup/" + company + "/broken-" + company);
            // Waits for -1 instead of 100, since the broken zip never completes.
            WaitDone((string)ServiceFixture.Json(broken)["guidproceso"], -1);
        }

        [Fact]
        public void BadBackupNamesAnswer400()
        {
            string company = _service.CreateCompany();
            // Mono's listener decodes the path before routing (a %2F would split the segment) and the
            // template decodes the value again: %252F reaches the service as "/".
            HttpResponseMessage climbs = _service.Get("GetBackupType/" + company + "/..%252F..%252Fsecret");
            // Doubling the encoding is what lets "../../secret" reach the name check as one
            // segment.
            Assert.Equal(HttpStatusCode.BadRequest, climbs.StatusCode);
            // 705 is the code this service gives a backup name that climbs out of its folder.
            Assert.Equal(705, (int)ServiceFixture.Json(climbs)["code"]);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Post, "UnzipBackup/" + company + "/..%252Fsecret").StatusCode);

            // A body without backupName answers 400, and likewise a restore without backupname.
            Assert.Equal(HttpStatusCode.BadRequest, _service.PostJson("BackupCompany/" + company, new { backupFSD = true, backupFSO = true }).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _service.PostJson("RestoreCompany/" + company, new { ismandatory = true }).StatusCode);

            // GetBackupType reads a missing zip as no type at all and fails on it.
            Assert.Equal(HttpStatusCode.InternalServerError, _service.Get("GetBackupType/" + company + "/missing").StatusCode);
            // Unlike GetBackupType, unzip and restore answer 400 for a zip that does not exist.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Post, "UnzipBackup/" + company + "/missing").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Restore(company, "missing", true).StatusCode);
        }
    }
}
