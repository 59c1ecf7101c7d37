// Tests of locking and unlocking a sub-survey, and of listing a survey's locks.
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Design.SurveyService.Tests
{
    /// <summary>
    /// Drives the lock calls through the shared SOAP channel and reads each reply's XML, where
    /// every Lock element carries QuestionID and AgentID attributes. The first test depends on its
    /// order of steps: one agent takes the lock, a second agent is refused and sees the same lock
    /// list, and question 3 leaves the list only after the holder unlocks it. The other two tests
    /// check the error value and fault text for unlocking without a lock and for locking an unknown
    /// question.
    /// </summary>
    public class LockTests
    {
        [Fact]
        public void LockSubSurvey_LocksTheQuestion_UntilItsAgentUnlocksIt()
        {
            // Two separate logins give two agents, and the assertions below expect the first one
            // to be recorded as AgentID 1.
            string jane = Service.Login("jdoe", "secret1");
            string paul = Service.Login("psmith", "secret2");

            LockSubSurveyMsgOut locked = Service.Soap.LockSubSurvey(new LockSubSurveyMsgIn { Token = jane, SurveyID = 1, QuestionID = 3 });
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, locked.eSyvonixFieldAPIError);
            Assert.Contains(XElement.Parse(locked.XML).Elements("Lock"), l => (int)l.Attribute("QuestionID") == 3 && (int)l.Attribute("AgentID") == 1);

            // Same survey and question but the other agent, so the service must refuse while the
            // first lock stands.
            LockSubSurveyMsgOut refused = Service.Soap.LockSubSurvey(new LockSubSurveyMsgIn { Token = paul, SurveyID = 1, QuestionID = 3 });
            Assert.Equal(eSyvonixFieldAPIErrors.eERR_SUBSURVEY_LOCKED, refused.eSyvonixFieldAPIError);
            Assert.Equal("Failed to lock the question with ID '3' in the survey with ID '1' - error code: -19", refused.SyvonixFaultInfo);
            // A refused reply still carries the current lock list, identical to the XML of the
            // successful lock.
            Assert.Equal(locked.XML, refused.XML);
            Assert.Equal(locked.XML, Service.Soap.GetSurveyLocks(new GetSurveyLocksMsgIn { Token = paul, SurveyID = 1 }).XML);

            // Only the holding agent's token unlocks here, and the list is then read back through
            // the other agent.
            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, Service.Soap.UnLockSubSurvey(new UnLockSubSurveyMsgIn { Token = jane, SurveyID = 1, QuestionID = 3 }).eSyvonixFieldAPIError);
            string locks = Service.Soap.GetSurveyLocks(new GetSurveyLocksMsgIn { Token = paul, SurveyID = 1 }).XML;
            Assert.DoesNotContain(XElement.Parse(locks).Elements("Lock"), l => (int)l.Attribute("QuestionID") == 3);
        }

        [Fact]
        public void UnLockSubSurvey_OfAQuestionTheAgentHasNotLocked_Fails()
        {
            UnLockSubSurveyMsgOut reply = Service.Soap.UnLockSubSurvey(new UnLockSubSurveyMsgIn { Token = Service.Login("jdoe", "secret1"), SurveyID = 2, QuestionID = 1 });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_SUBSURVEY_NOT_LOCKED, reply.eSyvonixFieldAPIError);
            Assert.Equal("Failed to unlock the question with ID '1' in the survey with ID '2' - error code: -20", reply.SyvonixFaultInfo);
        }

        [Fact]
        public void LockSubSurvey_OfAnUnknownQuestion_FailsWithoutLocks()
        {
            LockSubSurveyMsgOut reply = Service.Soap.LockSubSurvey(new LockSubSurveyMsgIn { Token = Service.Login("jdoe", "secret1"), SurveyID = 1, QuestionID = 99 });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_UNKNOWN_QUESTION, reply.eSyvonixFieldAPIError);
            Assert.Contains("error code: -22", reply.SyvonixFaultInfo);
            // Assert.Empty needs an empty string; a null XML would make the assertion throw
            // instead of pass.
            Assert.Empty(reply.XML);
        }
    }
}
