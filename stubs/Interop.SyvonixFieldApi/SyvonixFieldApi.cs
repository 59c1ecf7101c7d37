// Stand-in for the Field API COM interop library (Interop.SyvonixFieldApi) and the field server behind it, neither of
// which can be had here. It keeps the field server's agents, sessions, surveys, questions, locks, resources and
// interviews in memory, seeded from FieldData.xml (embedded), and answers with the values of the service's
// eSyvonixFieldAPIErrors. As with COM interop, a ref parameter may arrive as a VariantWrapper: its WrappedObject is read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace Interop.SyvonixFieldApi
{
    public class Agent
    {
        public int lID;
        public string strFirstname;
        public string strSurname;
    }

    public class Survey
    {
        public int lID;
        public string strName;
        public string strDescription;
        public int isUsingSQLServer;
        public DateTime datLastRevision;
        public string strQuota;
    }

    public class SyvonixFieldApi
    {
        // Return codes, numbered as the service's eSyvonixFieldAPIErrors
        private const int eNO_ERROR = 0;
        private const int eERR_INVALID_PASSWORD = -5;
        private const int eERR_LOGIN_EXPIRED = -6;
        private const int eERR_NO_DATA = -12;
        private const int eERR_INVALID_XML = -13;
        private const int eERR_SUBSURVEY_LOCKED = -19;
        private const int eERR_SUBSURVEY_NOT_LOCKED = -20;
        private const int eERR_UNKNOWN_QUESTION = -22;
        private const int eERR_DUPLICATE_SURVEY_NAME = -25;
        private const int eERR_UNKNOWN_RESOURCE = -28;

        // The field server: one for the process, whatever number of API objects talk to it
        private static readonly object _Lock = new object();
        private static readonly XElement _Data = XElement.Load(typeof(SyvonixFieldApi).Assembly.GetManifestResourceStream("FieldData.xml"));
        private static readonly Dictionary<string, int> _Sessions = new Dictionary<string, int>();

        public string FieldIPAddress { get; set; }
        public int FieldPort { get; set; }
        public int TimeOutFactor { get; set; }
        public string FieldModule { get; set; }

        public int LogIn(long userID, string password, ref object token)
        {
            lock (_Lock)
                return StartSession(_Data.Elements("Agent").FirstOrDefault(a => (long)a.Attribute("ID") == userID), password, ref token);
        }

        public int LogInByName(string userName, string password, ref object token)
        {
            lock (_Lock)
                return StartSession(_Data.Elements("Agent").FirstOrDefault(a => (string)a.Attribute("UserName") == userName), password, ref token);
        }

        public int LogOut(string token)
        {
            lock (_Lock)
                return _Sessions.Remove(token ?? string.Empty) ? eNO_ERROR : eERR_LOGIN_EXPIRED;
        }

        public int GetAgentList(ref object agents)
        {
            lock (_Lock)
                agents = _Data.Elements("Agent").Select(a => (object)new Agent { lID = (int)a.Attribute("ID"), strFirstname = (string)a.Attribute("FirstName"), strSurname = (string)a.Attribute("Surname") }).ToArray();
            return eNO_ERROR;
        }

        public int GetSurveys(string token, ref object surveys)
        {
            return ListSurveys(token, s => true, ref surveys);
        }

        public int GetAgentFaceSurveys(string token, ref object surveys)
        {
            return ListSurveys(token, s => (bool)s.Attribute("Face"), ref surveys);
        }

        public int CreateSurvey(string token, Survey survey)
        {
            lock (_Lock)
            {
                if (!_Sessions.ContainsKey(token ?? string.Empty))
                    return eERR_LOGIN_EXPIRED;
                if (_Data.Elements("Survey").Any(s => string.Equals((string)s.Attribute("Name"), survey.strName, StringComparison.OrdinalIgnoreCase)))
                    return eERR_DUPLICATE_SURVEY_NAME;

                survey.lID = _Data.Elements("Survey").Max(s => (int)s.Attribute("ID")) + 1;
                survey.datLastRevision = DateTime.Now;
                _Data.Add(new XElement("Survey", new XAttribute("ID", survey.lID), new XAttribute("Name", survey.strName ?? string.Empty),
                                        new XAttribute("Description", survey.strDescription ?? string.Empty), new XAttribute("Face", false),
                                        new XAttribute("Revision", survey.datLastRevision), new XAttribute("Quota", string.Empty),
                                        new XAttribute("SQLServer", survey.isUsingSQLServer)));
                return eNO_ERROR;
            }
        }

        public int GetSurveyQuestionsAsXML(string token, long surveyID, ref object shortcuts, ref object questions)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;

                object[] wanted = (Unwrap(shortcuts) as object[]) ?? new object[0];
                questions = new XElement("Questions", survey.Elements("Question").Where(q => wanted.Length == 0 || wanted.Contains((string)q.Attribute("Shortcut")))).ToString();
                return eNO_ERROR;
            }
        }

        public int UpdateSurvey(string token, long surveyID, long questionID, string xml)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;
                XElement question = survey.Elements("Question").FirstOrDefault(q => (long)q.Attribute("ID") == questionID);
                if (question == null)
                    return eERR_UNKNOWN_QUESTION;

                XElement updated = Parse(xml);
                if (updated == null)
                    return eERR_INVALID_XML;
                question.ReplaceAll(updated.Attributes(), updated.Nodes());
                question.SetAttributeValue("ID", questionID);
                return eNO_ERROR;
            }
        }

        public int GetSurveyLocksAsXML(string token, long surveyID, ref object locks)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret == eNO_ERROR)
                    locks = LocksAsXML(survey);
                return ret;
            }
        }

        public int LockSubSurvey(string token, long surveyID, long questionID, short lockForce, ref object locks)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;
                if (!survey.Elements("Question").Any(q => (long)q.Attribute("ID") == questionID))
                    return eERR_UNKNOWN_QUESTION;

                XElement held = FindLock(survey, questionID);
                if (held == null)
                    survey.Add(new XElement("Lock", new XAttribute("QuestionID", questionID), new XAttribute("AgentID", agentID)));
                locks = LocksAsXML(survey);
                return held == null || (int)held.Attribute("AgentID") == agentID ? eNO_ERROR : eERR_SUBSURVEY_LOCKED;
            }
        }

        public int UnlockSubSurvey(string token, long surveyID, long questionID)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;

                XElement held = FindLock(survey, questionID);
                if (held == null || (int)held.Attribute("AgentID") != agentID)
                    return eERR_SUBSURVEY_NOT_LOCKED;
                held.Remove();
                return eNO_ERROR;
            }
        }

        public int AddFaceInterview(string token, long surveyID, string interviewXML)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;

                XElement interview = Parse(interviewXML);
                if (interview == null)
                    return eERR_INVALID_XML;
                survey.Add(new XElement("Interview", new XAttribute("AgentID", agentID), interview));
                return eNO_ERROR;
            }
        }

        /// <summary>
        /// Mode 0 writes the resource into the folder that resource holds and returns the file's full path in it;
        /// mode 1 returns the resource's bytes. Both set signature to a checksum of the bytes.
        /// </summary>
        public int GetSurveyResource(string token, long surveyID, long resourceID, int mode, ref int signature, ref object resource)
        {
            lock (_Lock)
            {
                int agentID;
                XElement survey;
                int ret = Find(token, surveyID, out agentID, out survey);
                if (ret != eNO_ERROR)
                    return ret;
                XElement found = survey.Elements("Resource").FirstOrDefault(r => (long)r.Attribute("ID") == resourceID);
                if (found == null)
                    return eERR_UNKNOWN_RESOURCE;

                byte[] bytes = Convert.FromBase64String(found.Value);
                using (SHA1 sha1 = SHA1.Create())
                    signature = BitConverter.ToInt32(sha1.ComputeHash(bytes), 0);
                if (mode == 0)
                {
                    string folder = (string)Unwrap(resource);
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, string.Format("{0}_{1}", surveyID, (string)found.Attribute("Name")));
                    File.WriteAllBytes(path, bytes);
                    resource = path;
                }
                else
                    resource = bytes;
                return eNO_ERROR;
            }
        }

        private static int StartSession(XElement agent, string password, ref object token)
        {
            if (agent == null || (string)agent.Attribute("Password") != password)
                return eERR_INVALID_PASSWORD;

            string newToken = Guid.NewGuid().ToString("N");
            _Sessions[newToken] = (int)agent.Attribute("ID");
            token = newToken;
            return eNO_ERROR;
        }

        private static int ListSurveys(string token, Func<XElement, bool> filter, ref object surveys)
        {
            lock (_Lock)
            {
                if (!_Sessions.ContainsKey(token ?? string.Empty))
                    return eERR_LOGIN_EXPIRED;

                surveys = _Data.Elements("Survey").Where(filter).Select(s => (object)new Survey
                {
                    lID = (int)s.Attribute("ID"),
                    strName = (string)s.Attribute("Name"),
                    strDescription = (string)s.Attribute("Description"),
                    isUsingSQLServer = (int)s.Attribute("SQLServer"),
                    datLastRevision = (DateTime)s.Attribute("Revision"),
                    strQuota = (string)s.Attribute("Quota")
                }).ToArray();
                return eNO_ERROR;
            }
        }

        /// <summary>
        /// Finds the caller's agent from the token, and the survey; returns the code that stops the call, if any
        /// </summary>
        private static int Find(string token, long surveyID, out int agentID, out XElement survey)
        {
            survey = _Data.Elements("Survey").FirstOrDefault(s => (long)s.Attribute("ID") == surveyID);
            if (!_Sessions.TryGetValue(token ?? string.Empty, out agentID))
                return eERR_LOGIN_EXPIRED;
            return survey == null ? eERR_NO_DATA : eNO_ERROR;
        }

        private static XElement FindLock(XElement survey, long questionID)
        {
            return survey.Elements("Lock").FirstOrDefault(l => (long)l.Attribute("QuestionID") == questionID);
        }

        private static string LocksAsXML(XElement survey)
        {
            return new XElement("Locks", new XAttribute("SurveyID", (int)survey.Attribute("ID")), survey.Elements("Lock")).ToString();
        }

        private static XElement Parse(string xml)
        {
            try
            {
                return XElement.Parse(xml ?? string.Empty);
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static object Unwrap(object value)
        {
            VariantWrapper wrapper = value as VariantWrapper;
            return wrapper != null ? wrapper.WrappedObject : value;
        }
    }
}
