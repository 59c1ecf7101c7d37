// Tests of the echo on both web endpoints, the service version, and uploading files.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Design.SurveyService.Tests
{
    public class EchoVersionUploadTests
    {
        /// <summary>
        /// The theory runs once per endpoint, so the web and rest endpoints must both answer
        /// EchoWithGet with the same text.
        /// </summary>
        [Theory]
        [InlineData("web")]
        [InlineData("rest")]
        public void EchoWithGet_SaysTheTextBack(string endpoint)
        {
            // The %20 in the query is decoded before the text is echoed, so the reply holds a real
            // space.
            Assert.Equal("You said 'hello there'", Service.Http.GetStringAsync(Service.Svc + "/" + endpoint + "/EchoWithGet?text=hello%20there").Result);
        }

        [Fact]
        public void GetServiceVersion_ReturnsTheServiceAssemblysVersion()
        {
            GetServiceVersionMsgOut reply = Service.Soap.GetServiceVersion(new GetServiceVersionMsgIn());

            // The reply's four parts are rebuilt into a Version and compared with the
            // SurveyService assembly's version; this constructor throws if any part is negative.
            Assert.Equal(typeof(SurveyService).Assembly.GetName().Version, new Version(reply.Major, reply.Minor, reply.Build, reply.Revision));
        }

        [Fact]
        public void Upload_WritesEachFile()
        {
            // Guid-based names keep each run's files apart, so files left by an earlier run cannot
            // satisfy the check.
            string[] names = { "upload-" + Guid.NewGuid() + ".txt", "upload-" + Guid.NewGuid() + ".txt" };
            MultipartFormDataContent content = new MultipartFormDataContent();
            // Both parts use the form name "file", so the service can tell them apart only by
            // their file names.
            foreach (string name in names)
                content.Add(new StringContent("content of " + name), "file", name);

            HttpResponseMessage response = Service.Http.PostAsync(Service.Svc + "/rest/Upload?token=" + Service.Login("jdoe", "secret1"), content).Result;

            // Success is read only as the text >true< somewhere in the body, meaning an element
            // whose value is true.
            Assert.Contains(">true<", response.Content.ReadAsStringAsync().Result);
            // Path.Combine returns its second argument when that argument is rooted, so on Windows
            // the file is read from D:\SurveyService whatever RunFolder is. Where backslashes are
            // not separators, the name is relative and the path lands under RunFolder.
            foreach (string name in names)
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(Service.RunFolder, @"D:\SurveyService\" + name)));
        }

        [Fact]
        public void Upload_WithAnEndedToken_IsRefusedAndWritesNothing()
        {
            string name = "upload-" + Guid.NewGuid() + ".txt";
            MultipartFormDataContent content = new MultipartFormDataContent();
            content.Add(new StringContent("content of " + name), "file", name);

            HttpResponseMessage response = Service.Http.PostAsync(Service.Svc + "/rest/Upload?token=" + Service.EndedToken(), content).Result;

            // A refused token must come back as HTTP 401, not as a fault code inside a 200 reply.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.False(File.Exists(Path.Combine(Service.RunFolder, @"D:\SurveyService\" + name)));
        }
    }
}
