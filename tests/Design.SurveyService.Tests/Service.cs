// What the tests share: clients of the service that test.sh hosts, at SURVEYSERVICE_URL, with its run folder at SURVEYSERVICE_RUN.
using System;
using System.Net.Http;
using System.ServiceModel;
using Xunit;

namespace Design.SurveyService.Tests
{
    /// <summary>
    /// Builds the clients once per test process and shares them with every test class: a SOAP
    /// channel for the service calls and an HTTP client for URIs and GET endpoints. Both target the
    /// address from the environment or the local default.
    /// </summary>
    static class Service
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SURVEYSERVICE_URL") ?? "http://127.0.0.1:8080";
        public static readonly string RunFolder = Environment.GetEnvironmentVariable("SURVEYSERVICE_RUN") ?? "run";
        public static readonly string Svc = Url + "/SurveyService.svc";
        public static readonly ISurveyService Soap = new ChannelFactory<ISurveyService>(new BasicHttpBinding(), Svc).CreateChannel();
        public static readonly HttpClient Http = new HttpClient();

        public static string Login(string userName, string password)
        {
            LoginMsgOut reply = Soap.LoginByName(new LoginByNameMsgIn(userName, password));
            // A failed login fails the calling test at once, even when it runs from a field
            // initializer of a test class.
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, reply.eSyvonixFieldAPIError);
            return reply.Token;
        }

        public static string EndedToken()
        {
            // The second user logs in and straight out, so the returned token has already been
            // ended by the service.
            string token = Login("psmith", "secret2");
            Soap.Logout(new LogoutMsgIn { Token = token });
            return token;
        }
    }
}
