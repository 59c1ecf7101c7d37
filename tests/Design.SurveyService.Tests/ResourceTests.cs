// Tests of fetching a survey's resources: bytes with a checksum, a URI, bare bytes, and a stream over GET.
using System.Net;
using System.Net.Http;
using Xunit;

namespace Design.SurveyService.Tests
{
    /// <summary>
    /// Checks the four ways of fetching one resource against each other. The SOAP reply with bytes
    /// and checksum is the reference, and the URI download, the bare-bytes call and the HTTP GET
    /// stream must each give identical bytes. The failure tests ask for resource 7 in survey 1,
    /// which the service reports as unknown, and use an ended token for the GET endpoint. That
    /// endpoint signals errors through HTTP status codes rather than through the error and fault
    /// fields of the SOAP replies.
    /// </summary>
    public class ResourceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test logs in again and gets its own
        /// token.
        /// </summary>
        private readonly string _Token = Service.Login("jdoe", "secret1");

        [Fact]
        public void EveryFormOfGetSurveyResource_GivesTheSameBytes()
        {
            GetSurveyResourceMsgOut resource = Service.Soap.GetSurveyResource(new GetSurveyResourceMsgIn { Token = _Token, SurveyID = 1, ResourceID = 2 });
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, resource.eSyvonixFieldAPIError);
            // Only the first two bytes are checked against a fixed pair; the other forms are then
            // compared with the whole array.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { resource.ResourceByteStream[0], resource.ResourceByteStream[1] });

            GetSurveyResourceAsURIMsgOut uri = Service.Soap.GetSurveyResourceAsURI(new GetSurveyResourceAsURIMsgIn { Token = _Token, SurveyID = 1, ResourceID = 2 });
            Assert.Equal(resource.Checksum, uri.Checksum);
            // The URI is fetched with the plain HTTP client, outside the SOAP channel, and must
            // give the same checksum and bytes.
            Assert.Equal(resource.ResourceByteStream, Service.Http.GetByteArrayAsync(uri.URI).Result);

            Assert.Equal(resource.ResourceByteStream, Service.Soap.GetSurveyResourceBytes(new GetSurveyResourceBytesMsgIn { Token = _Token, SurveyID = 1, ResourceID = 2 }));

            // Token and IDs travel in the query string of the web path, so this request needs no
            // SOAP envelope.
            HttpResponseMessage stream = Service.Http.GetAsync(Service.Svc + "/web/GetSurveyResourceStream?token=" + _Token + "&surveyID=1&resourceID=2").Result;
            Assert.Equal("image/jpeg", stream.Content.Headers.ContentType.MediaType);
            Assert.Equal(resource.ResourceByteStream, stream.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void GetSurveyResource_OfAnUnknownResource_Fails()
        {
            GetSurveyResourceMsgOut reply = Service.Soap.GetSurveyResource(new GetSurveyResourceMsgIn { Token = _Token, SurveyID = 1, ResourceID = 7 });
            GetSurveyResourceAsURIMsgOut uri = Service.Soap.GetSurveyResourceAsURI(new GetSurveyResourceAsURIMsgIn { Token = _Token, SurveyID = 1, ResourceID = 7 });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_UNKNOWN_RESOURCE, reply.eSyvonixFieldAPIError);
            Assert.Equal("Failed to obtain the resource from the CCA - error code: -28", reply.SyvonixFaultInfo);
            Assert.Null(reply.ResourceByteStream);
            Assert.Equal(eSyvonixFieldAPIErrors.eERR_UNKNOWN_RESOURCE, uri.eSyvonixFieldAPIError);
            Assert.Null(uri.URI);
            // The bare-bytes call has no error field, so an unknown resource shows only as a null
            // array.
            Assert.Null(Service.Soap.GetSurveyResourceBytes(new GetSurveyResourceBytesMsgIn { Token = _Token, SurveyID = 1, ResourceID = 7 }));
        }

        [Fact]
        public void GetSurveyResourceStream_AnswersUnauthorizedForAnEndedToken_AndServerErrorForAnUnknownResource()
        {
            HttpResponseMessage ended = Service.Http.GetAsync(Service.Svc + "/web/GetSurveyResourceStream?token=" + Service.EndedToken() + "&surveyID=1&resourceID=1").Result;
            HttpResponseMessage unknown = Service.Http.GetAsync(Service.Svc + "/web/GetSurveyResourceStream?token=" + _Token + "&surveyID=1&resourceID=7").Result;

            Assert.Equal(HttpStatusCode.Unauthorized, ended.StatusCode);
            // The endpoint must tell the two failures apart: 401 for the ended token, 500 for the
            // missing resource.
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        }
    }
}
