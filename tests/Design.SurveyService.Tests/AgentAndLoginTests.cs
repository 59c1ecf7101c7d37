// Tests of the agent list and of logging in and out.
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Design.SurveyService.Tests
{
    /// <summary>
    /// The field API keeps its sessions in static state for the whole process, so a token made in
    /// one test stays valid in later tests until LogOut removes it.
    /// </summary>
    public class AgentAndLoginTests
    {
        [Fact]
        public void GetAgentList_ReturnsTheAgentsAsXml()
        {
            GetAgentListMsgOut reply = Service.Soap.GetAgentList(new GetAgentListMsgIn());

            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, reply.eSyvonixFieldAPIError);
            // The expected shape is each agent as an Agent element with its ID in an agentID
            // attribute and its names in FirstName and LastName child elements; Single also fails
            // if agent 1 appears twice.
            XElement jane = XElement.Parse(reply.XML).Elements("Agent").Single(a => (int)a.Attribute("agentID") == 1);
            Assert.Equal("Jane", (string)jane.Element("FirstName"));
            Assert.Equal("Doe", (string)jane.Element("LastName"));
        }

        [Fact]
        public void WebGetAgentList_WrapsTheSameAgentsInXmlElement()
        {
            string body = Service.Http.GetStringAsync(Service.Svc + "/web/WebGetAgentList").Result;

            // The web endpoint's body must hold an Agents element that matches the SOAP reply's
            // XML node for node.
            XElement agents = XElement.Parse(body).Element("Agents");
            XElement soapAgents = XElement.Parse(Service.Soap.GetAgentList(new GetAgentListMsgIn()).XML);
            // DeepEquals compares names, attributes, values and their order, so listing the same
            // agents in a different order on either path fails the test.
            Assert.True(XNode.DeepEquals(soapAgents, agents));
        }

        [Fact]
        public void Login_ByUserID_ThenLogout_EndsTheToken()
        {
            // LoginMsgIn takes the numeric user ID and the password by position, so agent 3 must
            // exist with that password in the field data.
            LoginMsgOut login = Service.Soap.Login(new LoginMsgIn(3, "secret3"));
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, login.eSyvonixFieldAPIError);
            Assert.NotEmpty(login.Token);

            // After logout, the same token is tried with GetSurveys, which must now be refused as
            // login-expired; the fault text has to carry the numeric code, -6.
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, Service.Soap.Logout(new LogoutMsgIn { Token = login.Token }).eSyvonixFieldAPIError);
            GetSurveysMsgOut after = Service.Soap.GetSurveys(new GetSurveysMsgIn { Token = login.Token });
            Assert.Equal(eSyvonixFieldAPIErrors.eERR_LOGIN_EXPIRED, after.eSyvonixFieldAPIError);
            Assert.Contains("error code: -6", after.SyvonixFaultInfo);
        }

        [Fact]
        public void LoginByName_GivesATokenThatWorks()
        {
            string token = Service.Login("jdoe", "secret1");

            // A token from a login by name goes into the same session table as one from a login by
            // ID, so any call that checks the session accepts it.
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, Service.Soap.GetSurveys(new GetSurveysMsgIn { Token = token }).eSyvonixFieldAPIError);
        }

        [Fact]
        public void Login_WithAWrongPassword_IsRefused()
        {
            // Both login paths end in one password check, so a wrong password must give
            // invalid-password (-5) whichever key names the agent.
            LoginMsgOut byID = Service.Soap.Login(new LoginMsgIn(1, "wrong"));
            LoginMsgOut byName = Service.Soap.LoginByName(new LoginByNameMsgIn("jdoe", "wrong"));

            foreach (LoginMsgOut reply in new[] { byID, byName })
            {
                Assert.Equal(eSyvonixFieldAPIErrors.eERR_INVALID_PASSWORD, reply.eSyvonixFieldAPIError);
                Assert.Equal("Bad password or user ID", reply.SyvonixFaultInfo);
                // On refusal, the token must be an empty string, not null, because Assert.Empty
                // throws on null.
                Assert.Empty(reply.Token);
            }
        }

        [Fact]
        public void Logout_WithAnEndedToken_FailsWithLoginExpired()
        {
            // The field API's LogOut answers login-expired for any token that is not in its
            // session table.
            LogoutMsgOut reply = Service.Soap.Logout(new LogoutMsgIn { Token = Service.EndedToken() });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_LOGIN_EXPIRED, reply.eSyvonixFieldAPIError);
            Assert.Equal("Failed to logout from the CCA - error code: -6", reply.SyvonixFaultInfo);
        }
    }
}
