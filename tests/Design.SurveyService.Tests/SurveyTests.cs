// Tests of the survey lists, the survey questions, creating a survey and updating a question.
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Design.SurveyService.Tests
{
    /// <summary>
    /// Reads surveys and questions through the SOAP channel and parses each reply's XML with LINQ
    /// to XML, checking attributes, child elements and their order. Surveys 1 and 2 hold fixed data
    /// that the read tests expect, and survey 2 is also where the update tests write. The create
    /// test uses a new name on each run and reads the survey list back to find the new ID. Failure
    /// cases check both the error value and the fault text.
    /// </summary>
    public class SurveyTests
    {
        /// <summary>
        /// A new instance, and so a new login token, is made for each test.
        /// </summary>
        private readonly string _Token = Service.Login("jdoe", "secret1");

        [Fact]
        public void GetSurveys_ListsEverySurvey()
        {
            GetSurveysMsgOut reply = Service.Soap.GetSurveys(new GetSurveysMsgIn { Token = _Token });

            XElement[] surveys = XElement.Parse(reply.XML).Elements("Survey").ToArray();
            // Single throws unless exactly one listed survey has ID 2, so a duplicate ID fails the
            // test too.
            XElement brand = surveys.Single(s => (int)s.Attribute("ID") == 2);
            Assert.Equal("Brand Awareness", (string)brand.Element("Name"));
            Assert.Equal("Telephone brand awareness tracker", (string)brand.Element("Description"));
            Assert.Contains(surveys, s => (int)s.Attribute("ID") == 1);
        }

        [Fact]
        public void GetAgentFaceSurveys_ListsTheFaceSurveysWithRevisionAndQuota()
        {
            GetAgentFaceSurveysMsgOut reply = Service.Soap.GetAgentFaceSurveys(new GetAgentFaceSurveysMsgIn { Token = _Token });

            // Single requires exactly one face survey in the list, and it must be survey 1.
            XElement survey = XElement.Parse(reply.XML).Elements("Survey").Single();
            Assert.Equal(1, (int)survey.Attribute("ID"));
            // The explicit DateTime cast parses the element's text as an XML date and time, so the
            // text must be in that format.
            Assert.Equal(new DateTime(2026, 11, 2, 9, 30, 0), (DateTime)survey.Element("Revision"));
            Assert.Equal("Men:50;Women:50", (string)survey.Element("Quota"));
        }

        [Fact]
        public void GetSurvey_ReturnsAllItsQuestions()
        {
            GetSurveyMsgOut reply = Service.Soap.GetSurvey(new GetSurveyMsgIn { Token = _Token, SurveyID = 1 });

            // Assert.Equal on sequences compares order as well, so the questions must come back in
            // exactly this order.
            Assert.Equal(new[] { "Gender", "Age", "Rating" }, XElement.Parse(reply.XML).Elements("Question").Select(q => (string)q.Attribute("Shortcut")));
        }

        [Fact]
        public void GetSurveyQuestions_ReturnsOnlyTheQuestionsOfTheShortcuts()
        {
            GetSurveyQuestionsMsgOut reply = Service.Soap.GetSurveyQuestions(new GetSurveyQuestionsMsgIn { Token = _Token, SurveyID = 1, Shortcuts = new[] { "Rating", "Gender" } });

            // Shortcuts are asked for as Rating then Gender, but the reply keeps the survey's own
            // question order, Gender then Rating.
            Assert.Equal(new[] { "Gender", "Rating" }, XElement.Parse(reply.XML).Elements("Question").Select(q => (string)q.Attribute("Shortcut")));
        }

        [Fact]
        public void GetSurvey_OfAnUnknownSurvey_Fails()
        {
            GetSurveyMsgOut reply = Service.Soap.GetSurvey(new GetSurveyMsgIn { Token = _Token, SurveyID = 999 });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_NO_DATA, reply.eSyvonixFieldAPIError);
            Assert.Equal("Failed to obtain the survey questions from the CCA - error code: -12", reply.SyvonixFaultInfo);
            // The reply XML must be an empty string, not null, for Assert.Empty to pass.
            Assert.Empty(reply.XML);
        }

        [Fact]
        public void CreateSurvey_AddsTheSurvey_AndRefusesTheSameNameAgain()
        {
            // A GUID makes the name unique per run, so the first create cannot clash with surveys
            // left by earlier runs.
            string name = "Created " + Guid.NewGuid();
            CreateSurveyMsgOut created = Service.Soap.CreateSurvey(new CreateSurveyMsgIn { Token = _Token, Name = name, Description = "New one" });

            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, created.eSyvonixFieldAPIError);
            // The ID attribute is cast to long to match the returned SurveyID, and Single fails
            // unless the new survey is listed exactly once.
            XElement listed = XElement.Parse(Service.Soap.GetSurveys(new GetSurveysMsgIn { Token = _Token }).XML).Elements("Survey").Single(s => (long)s.Attribute("ID") == created.SurveyID);
            Assert.Equal(name, (string)listed.Element("Name"));

            // The second request leaves out the description, yet the name alone is enough for the
            // duplicate refusal.
            CreateSurveyMsgOut again = Service.Soap.CreateSurvey(new CreateSurveyMsgIn { Token = _Token, Name = name });
            Assert.Equal(eSyvonixFieldAPIErrors.eERR_DUPLICATE_SURVEY_NAME, again.eSyvonixFieldAPIError);
            Assert.Equal("Failed to create the survey - error code: -25", again.SyvonixFaultInfo);
        }

        [Fact]
        public void UpdateSurvey_ChangesTheQuestion()
        {
            string xml = "<Question Shortcut=\"Preferred\"><Caption>Which brand do you like best?</Caption></Question>";
            UpdateSurveyMsgOut reply = Service.Soap.UpdateSurvey(new UpdateSurveyMsgIn { Token = _Token, SurveyID = 2, QuestionID = 2, XML = xml });

            Assert.Equal(eSyvonixFieldAPIErrors.eNO_ERROR, reply.eSyvonixFieldAPIError);
            // The change is read back through GetSurvey, so the update must be visible to later
            // reads, not just acknowledged.
            XElement question = XElement.Parse(Service.Soap.GetSurvey(new GetSurveyMsgIn { Token = _Token, SurveyID = 2 }).XML).Elements("Question").Single(q => (int)q.Attribute("ID") == 2);
            Assert.Equal("Which brand do you like best?", (string)question.Element("Caption"));
        }

        [Fact]
        public void UpdateSurvey_OfAnUnknownQuestion_Fails()
        {
            // Question 42 does not exist in survey 2, so even a minimal Question element is
            // refused with the unknown-question error.
            UpdateSurveyMsgOut reply = Service.Soap.UpdateSurvey(new UpdateSurveyMsgIn { Token = _Token, SurveyID = 2, QuestionID = 42, XML = "<Question />" });

            Assert.Equal(eSyvonixFieldAPIErrors.eERR_UNKNOWN_QUESTION, reply.eSyvonixFieldAPIError);
            Assert.Contains("error code: -22", reply.SyvonixFaultInfo);
        }
    }
}
