using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    [Collection("service")]
    public class CompanyTests
    {
        private readonly ServiceFixture _service;

        public CompanyTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// The connection names no default database, so every statement must qualify its tables, as
        /// in DB_Directory.IndexMetadata. ExecuteScalar answers the first column of the first row,
        /// and it also serves for the UPDATE below, whose result is ignored.
        /// </summary>
        internal static object Scalar(string sql, string guid)
        {
            using (MySqlConnection connection = new MySqlConnection("Server=127.0.0.1;Port=13306;User ID=storage;Password=storage"))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@guid", guid);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// In SQL the pattern is '%\_' + guid + '\_%': the backslash makes each underscore literal
        /// instead of a one-character wildcard, so only names with the guid set between underscores
        /// count, such as document_&lt;guid&gt;_metadata.
        /// </summary>
        private static int CompanyDatabases(string guid) => Convert.ToInt32(Scalar(
            "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME LIKE CONCAT('%\\_', @guid, '\\_%')", guid));

        /// <summary>
        /// Unlike WaitDone in BackupRestoreTests, this neither checks the status code nor throws:
        /// after 60 polls (about 30 s) it returns whatever the last answer was.
        /// </summary>
        private JToken WaitForProcess(string guidProcess)
        {
            JToken progress = null;
            for (int i = 0; i < 60; i++)
            {
                progress = ServiceFixture.Json(_service.Get("GetPercentage/" + guidProcess));
                if ((int)progress["progress"] == 100)
                    break;
                Thread.Sleep(500);
            }
            return progress;
        }

        [Fact]
        public void InstallCommonDBCanRunAgain()
        {
            HttpResponseMessage response = _service.Send(HttpMethod.Post, "InstallCommonDB");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // On success, code holds the boolean true.
            Assert.True((bool)ServiceFixture.Json(response)["code"]);
        }

        [Fact]
        public void CreateCompanyMakesItsFourDatabases()
        {
            string guid = _service.CreateCompany();

            // A new company owns four schemas on the server and one row in the directory's
            // IndexMetadata.
            Assert.Equal(4, CompanyDatabases(guid));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DB_Directory.IndexMetadata WHERE GuidCompany = @guid", guid)));

            // A registration that the directory refuses (two RFCs in one) creates no company.
            HttpResponseMessage refused = _service.PostJson("CreateCompany", new { version = "1.0", nombreempresa = "Empresa", alias = "e", rfc = "AAA010101AAA, BBB020202BBB" });
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        }

        [Fact]
        public void GetStorageInfoListsTheDatabasesWithTheirSizes()
        {
            string guid = _service.CreateCompany();

            JToken info = ServiceFixture.Json(_service.Get("GetStorageInfo/" + guid));

            // dbSizes has one entry per company schema, each naming its database and giving a size
            // that ends in " MB".
            Assert.Equal("sql", (string)info["storageVersion"]);
            Assert.Equal(4, ((JArray)info["dbSizes"]).Count);
            foreach (JToken database in info["dbSizes"])
            {
                Assert.Contains(guid, (string)database["DataBase"]);
                Assert.EndsWith(" MB", (string)database["Size"]);
            }
        }

        [Fact]
        public void UpdateSchemaCompanyRunsToTheEnd()
        {
            string guid = _service.CreateCompany();
            // A company just created already has its schemas at the current version.
            Assert.True((bool)ServiceFixture.Json(_service.Get("ValidateSchemaCompany/" + guid))["isUpdated"]);

            HttpResponseMessage response = _service.PostJson("UpdateSchemaCompany/" + guid, new { forceupdate = false });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The process id comes back under GUIDPROCESS.
            JToken progress = WaitForProcess((string)ServiceFixture.Json(response)["GUIDPROCESS"]);
            Assert.Equal(100, (int)progress["progress"]);
        }

        [Fact]
        public void UpdateSchemaCompanyRefusesADowngrade()
        {
            string guid = _service.CreateCompany();
            // Raising the recorded version of the metadata database to 99 makes it newer than the
            // service's template, so an update would lower it.
            Scalar("UPDATE DB_Directory.tb_DataBaseVersion SET Version = 99 WHERE DatabaseName = CONCAT('document_', @guid, '_metadata')", guid);

            Assert.False((bool)ServiceFixture.Json(_service.Get("ValidateSchemaCompany/" + guid))["isUpdated"]);
            HttpResponseMessage response = _service.PostJson("UpdateSchemaCompany/" + guid, new { forceupdate = false });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // 718 is the code this service gives a refused downgrade.
            Assert.Equal(718, (int)ServiceFixture.Json(response)["code"]);
        }

        [Fact]
        public void GetCompanyStorageStateRatesTheDatabases()
        {
            string guid = _service.CreateCompany();

            JToken state = ServiceFixture.Json(_service.Get("GetCompanyStorageState/" + guid));

            // estado comes back as the string "1", "2" or "3", not a number.
            Assert.Contains((string)state["estado"], new[] { "1", "2", "3" });
            Assert.False(string.IsNullOrEmpty((string)state["description"]));
            Assert.False(string.IsNullOrEmpty((string)state["recomendations"]));
        }

        [Fact]
        public void ApplyTunningActionsRunsTheMaintenance()
        {
            string guid = _service.CreateCompany();

            HttpResponseMessage response = _service.Send(HttpMethod.Post, "ApplyTunningActions/" + guid);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // This endpoint answers its process id under "message".
            JToken progress = WaitForProcess((string)ServiceFixture.Json(response)["message"]);
            Assert.Equal(100, (int)progress["progress"]);
        }

        [Fact]
        public void DeleteCompanyRemovesItsDatabasesAndRegistration()
        {
            string guid = _service.CreateCompany();

            HttpResponseMessage response = _service.Send(HttpMethod.Delete, "DeleteCompany/" + guid);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // No schema containing the guid is left on the server.
            Assert.Equal(0, CompanyDatabases(guid));
            HttpResponseMessage after = _service.Get("GetStorageInfo/" + guid);
            Assert.Equal(HttpStatusCode.BadRequest, after.StatusCode);
            // The cause text is compared exactly, accents included.
            Assert.Equal("La empresa aún no está registrada en el directorio de base de datos", (string)ServiceFixture.Json(after)["cause"]);
        }
    }
}
