/*
 * Checks that the service answers HTTP 400 when a GUID in the route cannot be parsed, using the
 * ServiceFixture shared by the "service" collection. The company case also checks that the JSON
 * error body carries each field of the error shape and the expected client message.
 */
using System;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    [Collection("service")]
    public class FoundationTests
    {
        private readonly ServiceFixture _service;

        public FoundationTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void MalformedCompanyGuidAnswers400WithTheErrorMessage()
        {
            HttpResponseMessage response = _service.Get("GetTagList/not-a-guid/factura");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            JObject error = (JObject)ServiceFixture.Json(response);
            // Passing the key as the assertion message makes a failure name the missing field.
            foreach (string key in new[] { "code", "message", "cause", "clientMessage", "type", "category" })
                Assert.True(error[key] != null, key);
            Assert.Equal("El GUID de la empresa es inválido", (string)error["clientMessage"]);
        }

        [Fact]
        public void MalformedProcessGuidAnswers400()
        {
            HttpResponseMessage response = _service.Get("GetPercentage/not-a-guid");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
