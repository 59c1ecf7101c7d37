// Tests of posting Face interviews: over SOAP, as a multipart file (Create) and as the raw body (CreateEx).
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Design.SurveyService.Tests
{
    public class FaceInterviewTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test logs in afresh and gets its
        /// own token.
        /// </summary>
        private readonly string _Token = Service.Login("jdoe", "secret1");

        /// <summary>
        /// The survey ID is passed as text so that tests can send IDs that are not numbers; the
        /// interview goes in a multipart file part named "interview".
        /// </summary>
        private static HttpResponseMessage PostCreate(string surveyID, string token, string xml)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            content.Add(new StringContent(xml), "interview", "interview.xml");
            return Service.Http.PostAsync(Service.Svc + "/rest/Surveys/ByID/" + surveyID + "/Interviews/Create?token=" + token, content).Result;
        }

        // The interview log's zip that holds the given XML: its one entry's name and text
        private static string[] LoggedInterview(string xml)
        {
            // Each zip in the FaceInterviews folder under RunFolder must hold exactly one entry,
            // or Single throws. The first zip whose text equals the given XML is used; when none
            // matches, null comes back and the caller's [0] throws.
            foreach (string zip in Directory.GetFiles(Path.Combine(Service.RunFolder, "FaceInterviews"), "*.zip"))
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                using (StreamReader reader = new StreamReader(archive.Entries.Single().Open()))
                {
                    string text = reader.ReadToEnd();
                    // The comparison is exact, so the service must log the interview text
                    // unchanged.
                    if (text == xml)
                        return new[] { archive.Entries.Single().FullName, text };
                }
            return null;
        }

        [Fact]
        public void AddFaceInterview_AddsIt_AndLogsItInAZip()
        {
            string xml = "<Interview><Answer Shortcut=\"Age\">41</Answer></Interview>";
            AddFaceInterviewMsgOut reply = Service.Soap.AddFaceInterview(new AddFaceInterviewMsgIn { Token = _Token, SurveyID = 1, InterviewXML = xml });

            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, reply.eSyvonixFieldAPIError);
            // For survey 1, the entry name must be "Task 000001 Interview [", then a date, then a
            // time with dashes and a four-digit fraction, then "].xml"; the survey ID is
            // zero-padded to six digits.
            Assert.Matches(@"^Task 000001 Interview \[\d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.\d{4}\]\.xml$", LoggedInterview(xml)[0]);
        }

        [Fact]
        public void AddFaceInterview_WithXmlThatDoesNotParse_Fails()
        {
            // "<Interview>" is never closed, so parsing fails and the call must answer
            // invalid-XML, -13.
            AddFaceInterviewMsgOut reply = Service.Soap.AddFaceInterview(new AddFaceInterviewMsgIn { Token = _Token, SurveyID = 1, InterviewXML = "<Interview>" });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_INVALID_XML, reply.eSyvonixFieldAPIError);
            Assert.Equal("Failed to Add interview the CCA - error code: -13", reply.SyvonixFaultInfo);
        }

        [Fact]
        public void Create_AddsTheMultipartInterview_AndLogsItInAZip()
        {
            string xml = "<Interview><Answer Shortcut=\"Rating\">5</Answer></Interview>";
            HttpResponseMessage response = PostCreate("1", _Token, xml);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The multipart route answers JSON with APIResult as the number 0, while CreateEx
            // below answers XML with the name Succeeded.
            Assert.Contains("\"APIResult\":0", response.Content.ReadAsStringAsync().Result);
            // The stream path's entry name adds "(Stream)" after the task number; here the
            // timestamp is only checked to be non-empty.
            Assert.Matches(@"^Task 000001 \(Stream\) Interview \[.+\]\.xml$", LoggedInterview(xml)[0]);
        }

        [Fact]
        public void Create_WithASurveyIDThatIsNotANumber_AnswersBadRequestInJson()
        {
            // A non-numeric survey ID must give 400 and a JSON body with APIResult 1 and a message
            // that names the bad value.
            HttpResponseMessage response = PostCreate("one", _Token, "<Interview />");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // MediaType leaves out parameters such as charset, so "application/json;
            // charset=utf-8" still matches.
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.Contains("\"APIResult\":1", body);
            Assert.Contains("the supplied surveyID parameter 'one' was not convertible to a number.", body);
        }

        [Fact]
        public void Create_WithAnEndedToken_AnswersUnauthorized()
        {
            // An ended token must give 401, with the field API's login-expired code, -6, in the
            // body.
            HttpResponseMessage response = PostCreate("1", Service.EndedToken(), "<Interview />");

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Contains("error code: -6", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void CreateEx_AddsTheInterviewInTheBody()
        {
            StringContent body = new StringContent("<Interview><Answer Shortcut=\"Gender\">Woman</Answer></Interview>");
            // CreateEx takes the interview XML as the raw request body instead of as a multipart
            // part.
            HttpResponseMessage response = Service.Http.PostAsync(Service.Svc + "/rest/Surveys/ByID/1/Interviews/CreateEx?token=" + _Token, body).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<APIResult>Succeeded</APIResult>", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void CreateEx_WithASurveyIDThatIsNotANumber_AnswersBadRequest()
        {
            HttpResponseMessage response = Service.Http.PostAsync(Service.Svc + "/rest/Surveys/ByID/x1/Interviews/CreateEx?token=" + _Token, new StringContent("<Interview />")).Result;

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // This message starts with a capital "Supplied", unlike Create's, so the two routes
            // are checked against different texts.
            Assert.Contains("Supplied surveyID parameter 'x1' was not convertible to a number.", response.Content.ReadAsStringAsync().Result);
        }
    }
}
