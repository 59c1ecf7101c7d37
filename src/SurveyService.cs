/*
 * Exposes a WCF service, with both message-based and RESTful operations, that passes each request
 * to one shared COM field API object and turns its integer return codes and by-reference outputs
 * into response messages or HTTP responses. The FieldAPI property creates that object lazily, once
 * per process, inside an activation context built from a manifest chosen by process bitness; every
 * call and every service instance then uses the same object. Most operations follow one pattern:
 * wrap outputs in VariantWrapper, call the API, map the raw code onto the error enum, build XML or
 * fill fields on success, and fill the fault text otherwise, while unexpected exceptions go to the
 * event log and are rethrown. Resource requests share two private GetSurveyResource overloads, one
 * yielding a file path and one yielding bytes. Interviews arriving as multipart or raw streams can
 * be archived as zip files before they are sent to the API.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Security.Permissions;
using System.Web.Security;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using System.Xml.Linq;
using Interop.SyvonixFieldApi;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Design.SurveyService.Utilities;
using System.Net.Http;
using Design.SurveyService.Properties;
using System.Net;
using System.Text;
using System.IO.Compression;

namespace Design.SurveyService
{
    /// <summary>
    /// WCF service enabling the client to get data about and create PSL surveys on a Face server
    /// </summary>
    public class SurveyService : ISurveyService, IRESTfulSurveyService
    {
        /// <summary>
        /// Guards the one-time creation of the shared field API object; static so every service
        /// instance contends on the same lock.
        /// </summary>
        static readonly object _LockFieldAPI = new object();
        /// <summary>
        /// Holds the single field API instance for the whole process. It is volatile so the
        /// unlocked null check in FieldAPI sees a fully published reference written by another
        /// thread.
        /// </summary>
        private static volatile SyvonixFieldApi _FieldAPI;
        /// <summary>
        /// Returns the process-wide field API, creating it on first use with double-checked
        /// locking. Every operation below goes through this property, so the first request of the
        /// process pays the creation cost and any exception from creation reaches that request's
        /// catch block.
        /// </summary>
        protected SyvonixFieldApi FieldAPI
        {
            get
            {
                // First, unlocked check: once the instance exists, callers return it without
                // taking the lock.
                if (_FieldAPI == null)
                {
                    lock (_LockFieldAPI)
                    {
                        // Second check under the lock: a thread that waited while another thread
                        // created the instance must not create a second one.
                        if (_FieldAPI == null)
                        {
                            // The activation context is active only for the duration of this
                            // block, which covers the factory call; it is disposed afterwards, so
                            // only the creation of the COM object happens under the manifest.
                            using (Utilities.ActivationContext lActCtx = new Utilities.ActivationContext())
                            {
                                // Load the CCA Field API manifest
                                string lErrorMsg = string.Empty;
                                // A 64-bit process gets the manifest from the x64 folder and a
                                // 32-bit process the one from x86, so the registration matches the
                                // process bitness.
                                var manifest = Utilities.ActivationContext.Is64BitProcess ? @"x64\SyvonixFieldApi.manifest" : @"x86\SyvonixFieldApi.manifest";
                                // When Initialise returns true, whatever text it placed in
                                // lErrorMsg is logged as an error; when it returns false an
                                // informational entry naming the manifest is written. In both
                                // cases the factory call below still runs and assigns the field.
                                if (lActCtx.Initialise(manifest, ref lErrorMsg))
                                    WriteToEventLog(lErrorMsg, EventLogEntryType.Error);
                                else
                                    WriteToEventLog("Created activation context for '" + manifest + "'", EventLogEntryType.Information);

                                // Get a new instance of the CCA Field API
                                _FieldAPI = FieldAPIFactory.GetSyvonixFieldApiLib();
                            }
                        }
                    }
                }

                // After the first successful creation this is the only statement most calls reach.
                return _FieldAPI;
            }
        }

        /// <summary>
        /// Write the supplied messages to the application event log if an event source is configured
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="type"></param>
        private void WriteToEventLog(string msg, EventLogEntryType type)
        {
            // Any exception here, including one raised by the source lookup or the write, is
            // swallowed, so logging can never fail the request that asked for it.
            try
            {
                // Nothing is written unless the configured event source already exists; this
                // method never creates it.
                if (EventLog.SourceExists(Settings.Default.EventLogSource))
                {
                    using (EventLog el = new EventLog { Source = Settings.Default.EventLogSource })
                    {
                        const int EVENT_ID = 1;
                        // Every entry uses the same event ID, so entries are told apart only by
                        // their type and message text.
                        el.WriteEntry(msg, type, EVENT_ID);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get the agent list from the Face server
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public GetAgentListMsgOut GetAgentList(GetAgentListMsgIn message)
        {
            // Exceptions are logged to the event log with this method's name and rethrown, so they
            // reach WCF as faults; return codes from the API never throw.
            try
            {
                GetAgentListMsgOut msgOut = new GetAgentListMsgOut();
                // The VariantWrapper makes the COM call receive the argument as a VARIANT by
                // reference, so the API can replace the value; after the call the variable holds
                // whatever the API returned.
                object agents = new VariantWrapper(new object());

                // The returned int is the API's status code; the agent array comes back through
                // the ref argument.
                int ret = FieldAPI.GetAgentList(ref agents);
                Debug.WriteLine("GetAgentList result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                // The mapped enum is what the client sees, so a raw code that is not a member of
                // the enum arrives as eERR_UNKNOWN, while the fault text below still quotes the
                // raw ret.
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    // Built even when the agent array is null, so a successful call always yields
                    // at least an empty Agents element.
                    XElement agentsElement = new XElement("Agents");

                    // The returned value is cast to object[]; each element is then cast to Agent
                    // by the foreach, so an element of another type throws InvalidCastException,
                    // which the catch logs and rethrows.
                    object[] agentArray = (object[])agents;
                    if (agentArray != null)
                    {
                        foreach (Agent agent in agentArray)
                        {
                            AppendAgent(agentsElement, agent);
                            Debug.WriteLine("Agent: {0} {1}, {2}", agent.strFirstname, agent.strSurname, agent.lID);
                        }
                    }
                
                    // The XML is serialised with XElement.ToString, so it has no XML declaration
                    // and is indented.
                    msgOut.XML = agentsElement.ToString();
                }
                else
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the agent list from the CCA - error code: {0}", ret);

                // On a failed call the response carries the error enum and fault text but no XML.
                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Generate an xml representation of the supplied agent and add it to the agent list
        /// The format of the xml is as follows:
        /// 
        /// <Agent agentID="1">
        ///     <FirstName>first name</FirstName>
        ///     <LastName>last name</LastName>
        /// </Agent>
        /// </summary>
        /// <param name="agentsElement">The xml element to which to add the agent</param>
        /// <param name="agent">The agent to convert xml format</param>
        private void AppendAgent(XElement agentsElement, Agent agent)
        {
            // Produces the same Agent element shape as GetAgentElement; agent IDs become an
            // attribute while names become child elements so they can hold any text.
            agentsElement.Add(new XElement("Agent",
                                            new XAttribute("agentID", agent.lID),
                                            new XElement("FirstName", agent.strFirstname),
                                            new XElement("LastName", agent.strSurname)));
        }

        /// <summary>
        /// Logs into the Field server using the supplied user ID and password
        /// </summary>
        /// <param name="messageIn">An object encapsulating the input parameters</param>
        /// <returns>An object encapsulating the output parameters</returns>
        public LoginMsgOut Login(LoginMsgIn messageIn)
        {
            try
            {
                LoginMsgOut msgOut = new LoginMsgOut();
                // Same by-reference VARIANT pattern as the agent list; the API places the session
                // token here on success.
                object token = new VariantWrapper(new object());

                // The user ID and password are passed to the API unchanged; no local validation is
                // done.
                int ret = FieldAPI.LogIn(messageIn.UserID, messageIn.Password, ref token);
                Debug.WriteLine("LogIn result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Three outcomes: an invalid-password code gets a fixed message, a success code
                // gets the token (or a downgraded error if the token is null), and any other code
                // gets a message quoting the raw value.
                if (error != eSyvonixFieldAPIErrors.eERR_INVALID_PASSWORD)
                    if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                    {
                        // A success code with a null token is treated as a failure: the error is
                        // overwritten with eERR_UNKNOWN so callers never see success without a
                        // token.
                        if (token != null)
                        { 
                            // A direct cast, so a non-string token value throws
                            // InvalidCastException, which the catch logs and rethrows.
                            msgOut.Token = ((string)token);
                        }
                        else
                        {
                            msgOut.eSyvonixFieldAPIError = eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                            msgOut.SyvonixFaultInfo = "Received a null user identifier from the CCA";
                        }
                    }
                    else
                        msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the user identifier from the CCA - error code: {0}", ret);
                else
                    msgOut.SyvonixFaultInfo = "Bad password or user ID";

                // Token stays unset on every path except a successful login with a non-null token.
                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Logs into the Field server using the supplied user name and password
        /// </summary>
        /// <param name="messageIn">An object encapsulating the input parameters</param>
        /// <returns>An object encapsulating the output parameters</returns>
        public LoginMsgOut LoginByName(LoginByNameMsgIn messageIn)
        {
            try
            {
                LoginMsgOut msgOut = new LoginMsgOut();
                object token = new VariantWrapper(new object());

                // Identical to Login except that the user is identified by name through
                // LogInByName; the outcome handling below mirrors Login line for line, so a change
                // to one usually belongs in both.
                int ret = FieldAPI.LogInByName(messageIn.UserName, messageIn.Password, ref token);
                Debug.WriteLine("LogInByName result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // The same three-way split as Login: invalid password, success with a token check,
                // or any other code.
                if (error != eSyvonixFieldAPIErrors.eERR_INVALID_PASSWORD)
                    if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                    {
                        if (token != null)
                        { 
                            msgOut.Token = ((string)token);
                        }
                        else
                        {
                            msgOut.eSyvonixFieldAPIError = eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                            msgOut.SyvonixFaultInfo = "Received a null user identifier from the CCA";
                        }
                    }
                    else
                        msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the user identifier from the CCA - error code: {0}", ret);
                else
                    msgOut.SyvonixFaultInfo = "Bad password or user ID";

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Logs the user represented by the supplied authentication token out of the Field server
        /// </summary>
        /// <param name="message"></param>
        /// <returns>An object encapsulating the output parameters</returns>
        public LogoutMsgOut Logout(LogoutMsgIn message)
        {
            try
            {
                LogoutMsgOut msgOut = new LogoutMsgOut();
                // The token is passed straight through; nothing is kept locally, since this
                // service holds no per-user state.
                int ret = FieldAPI.LogOut(message.Token);
                Debug.WriteLine("LogOut result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    Debug.WriteLine("Logged out from the CCA");
                }
                else
                {
                    Debug.WriteLine("Failed to log out from the CCA - error code: {0}", ret);
                    // A failed logout is reported in the response rather than thrown, so callers
                    // must check the error enum.
                    msgOut.SyvonixFaultInfo = string.Format("Failed to logout from the CCA - error code: {0}", ret);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get a list of the surveys this user is allowed to work on
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public GetSurveysMsgOut GetSurveys(GetSurveysMsgIn msg)
        {
            try
            {
                GetSurveysMsgOut msgOut = new GetSurveysMsgOut();
                // Receives the survey array the API returns for the token.
                object surveys = new VariantWrapper(new object());

                int ret = FieldAPI.GetSurveys(msg.Token, ref surveys);
                Debug.WriteLine("GetSurveys result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    // On success with a null result the response has a success code and no XML,
                    // unlike GetSurvey, which substitutes an empty element.
                    if (surveys != null)
                    {
                        // Uses the as-cast to object[] for the count, while the loop below uses
                        // the as-cast to System.Array.
                        Debug.WriteLine("Retrieved {0} surveys for the agent", (surveys as object[]).Length);

                        XElement surveysXml = new XElement("Surveys");

                        // Each element is cast to Survey by the foreach; each becomes a Survey
                        // element with the ID as an attribute and Name and Description as
                        // children.
                        foreach (Survey survey in (surveys as System.Array))
                        {
                            XElement elmSurvey = new XElement("Survey");
                            elmSurvey.Add(new XAttribute("ID", survey.lID));
                            elmSurvey.Add(new XElement("Name", survey.strName));
                            elmSurvey.Add(new XElement("Description", survey.strDescription));
                            surveysXml.Add(elmSurvey);
                        }
                        // Serialised without an XML declaration, as with the agent list.
                        msgOut.XML = surveysXml.ToString();
                    }
                }
                else
                {
                    Debug.WriteLine("Failed to retrieve surveys from the CCA - error code: {0}", ret);
                    msgOut.SyvonixFaultInfo = string.Format("Failed to retrieve surveys from the CCA - error code: {0}", ret);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get all the questions and variables for the supplied survey
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public GetSurveyMsgOut GetSurvey(GetSurveyMsgIn msg)
        {
            try
            {
                GetSurveyMsgOut msgOut = new GetSurveyMsgOut();
                // An empty shortcut array is passed here, whereas GetSurveyQuestions passes the
                // caller's shortcuts through the same API method.
                object shortcuts = new VariantWrapper(new object[] { });
                // Pre-filled with an empty string so the by-reference VARIANT starts as a string;
                // the API supplies the questions XML through it.
                object questions = new VariantWrapper("");

                // The API returns the questions already serialised as XML, so this method does not
                // build any XML itself.
                int ret = FieldAPI.GetSurveyQuestionsAsXML(msg.Token, msg.SurveyID, ref shortcuts, ref questions);
                Debug.WriteLine("GetSurveyQuestionsAsXML result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                { 
                    // A null result on success becomes an empty Questions element, so a successful
                    // response always carries some XML.
                    if (questions != null)
                        msgOut.XML = ((string)questions);
                    else
                        msgOut.XML = "<Questions />";
                }
                else
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the survey questions from the CCA - error code: {0}", ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Create a new Survey on the CCA with the supplied name
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public CreateSurveyMsgOut CreateSurvey(CreateSurveyMsgIn msg)
        {
            try
            {
                CreateSurveyMsgOut msgOut = new CreateSurveyMsgOut();

                // The new Survey is filled from the request; the bool flag becomes 1 or 0 because
                // the COM field is numeric.
                Survey newSurvey = new Survey
                {
                    strName = msg.Name,
                    strDescription = msg.Description,
                    isUsingSQLServer = msg.IsUsingSQLServer ? 1 : 0
                };
                
                // The survey is passed by value in the call signature; its ID is read back from
                // the same object afterwards, on the expectation that the API sets it during
                // creation.
                int ret = FieldAPI.CreateSurvey(msg.Token, newSurvey);
                Debug.WriteLine("CreateSurvey result for survey '{0}': {1}", newSurvey.lID, ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                // On success SurveyID is taken from newSurvey.lID after the call; on failure
                // SurveyID is left at its default.
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                    msgOut.SurveyID = newSurvey.lID;
                else
                    msgOut.SyvonixFaultInfo = string.Format("Failed to create the survey - error code: {0}", ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Update the survey question data
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public UpdateSurveyMsgOut UpdateSurvey(UpdateSurveyMsgIn msg)
        {
            try
            {
                UpdateSurveyMsgOut msgOut = new UpdateSurveyMsgOut();

                // The question XML is handed to the API as supplied; no parsing or validation
                // takes place here.
                int ret = FieldAPI.UpdateSurvey(msg.Token, msg.SurveyID, msg.QuestionID, msg.XML);
                Debug.WriteLine("UpdateSurvey result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                // Only failures add fault text; a successful update returns just the error enum.
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error != eSyvonixFieldAPIErrors.eNO_ERROR)
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the survey questions from the CCA - error code: {0}", ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get the full survey structure for a question identified by shortcut names within studyPath
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public GetSurveyQuestionsMsgOut GetSurveyQuestions(GetSurveyQuestionsMsgIn msg)
        {
            try
            {
                GetSurveyQuestionsMsgOut msgOut = new GetSurveyQuestionsMsgOut();

                // Copies the shortcut strings into an object array element by element, the element
                // type the VARIANT array expects. A null Shortcuts array throws here, and an empty
                // one produces an empty array, the same input GetSurvey sends.
                object[] shortcuts = new object[msg.Shortcuts.Length];
                for (int i = 0; i < shortcuts.Length; i++)
                    shortcuts[i] = msg.Shortcuts[i];

                // Wrapped so the API receives the shortcut array as a VARIANT by reference.
                object shortcutsWrapper = new VariantWrapper(shortcuts);
                object questions = new VariantWrapper(string.Empty);

                // The same API method as GetSurvey, differing only in the shortcut list supplied.
                int ret = FieldAPI.GetSurveyQuestionsAsXML(msg.Token, msg.SurveyID, ref shortcutsWrapper, ref questions);
                Debug.WriteLine("GetSurveyQuestionsAsXML result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                { 
                    // A null result on success falls back to an empty Questions element, matching
                    // GetSurvey.
                    if (questions != null)
                        msgOut.XML = ((string)questions);
                    else
                        msgOut.XML = "<Questions />";
                }
                else
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the survey questions from the CCA - error code: {0}", ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get all of the locks for the supplied survey
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public GetSurveyLocksMsgOut GetSurveyLocks(GetSurveyLocksMsgIn msg)
        {
            try
            {
                GetSurveyLocksMsgOut msgOut = new GetSurveyLocksMsgOut();
                // Pre-filled with an empty string; the API returns the lock list as XML through
                // it.
                object locks = new VariantWrapper("");

                int ret = FieldAPI.GetSurveyLocksAsXML(msg.Token, msg.SurveyID, ref locks);
                Debug.WriteLine("GetSurveyLocksAsXML result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                { 
                    // A null lock list on success becomes an empty Lock element.
                    if (locks != null)
                        msgOut.XML = ((string)locks);
                    else
                        msgOut.XML = "<Lock/>";
                }
                else
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the list of locks for the survey from the CCA - error code: {0}", ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Lock the specified sub-survey to allow editing. Locking the sub-survey also locks the parent sub-survey in the hierarchy
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public LockSubSurveyMsgOut LockSubSurvey(LockSubSurveyMsgIn msg)
        {
            try
            {
                LockSubSurveyMsgOut msgOut = new LockSubSurveyMsgOut();
                object locks = new VariantWrapper("");
                // LockForce is narrowed to short for the COM signature. The API fills locks with
                // XML even when it reports the sub-survey as already locked.
                int ret = FieldAPI.LockSubSurvey(msg.Token, msg.SurveyID, msg.QuestionID, (short)msg.LockForce, ref locks);
                Debug.WriteLine("LockSubSurvey result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                switch (error)
                {
                    // Success: the lock XML returned by the API is passed on, or an empty Locks
                    // element when it is null.
                    case eSyvonixFieldAPIErrors.eNO_ERROR:
                        if (locks != null)
                            msgOut.XML = ((string)locks);
                        else
                            msgOut.XML = "<Locks/>";
                        break;
                    // The already-locked case is the only failure that returns the lock XML
                    // alongside the fault text, so the caller can inspect the existing locks.
                    case eSyvonixFieldAPIErrors.eERR_SUBSURVEY_LOCKED:
                        msgOut.SyvonixFaultInfo = string.Format("Failed to lock the question with ID '{0}' in the survey with ID '{1}' - error code: {2}", msg.QuestionID, msg.SurveyID, ret);
                        if (locks != null)
                            msgOut.XML = ((string)locks);
                        else
                            msgOut.XML = "<Locks/>";
                        break;
                    // Any other failure returns only the fault text and the error enum; no XML is
                    // set.
                    default:
                        msgOut.SyvonixFaultInfo = string.Format("Failed to lock the question with ID '{0}' in the survey with ID '{1}' - error code: {2}", msg.QuestionID, msg.SurveyID, ret);
                        break;
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Unlock the previously locked sub survey making it available to be edited by another agent
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public UnLockSubSurveyMsgOut UnLockSubSurvey(UnLockSubSurveyMsgIn msg)
        {
            try
            {
                UnLockSubSurveyMsgOut msgOut = new UnLockSubSurveyMsgOut();

                // Unlocking takes the same survey and question identifiers that LockSubSurvey
                // used.
                int ret = FieldAPI.UnlockSubSurvey(msg.Token, msg.SurveyID, msg.QuestionID);
                Debug.WriteLine("UnlockSubSurvey result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error != eSyvonixFieldAPIErrors.eNO_ERROR)
                    msgOut.SyvonixFaultInfo = string.Format("Failed to unlock the question with ID '{0}' in the survey with ID '{1}' - error code: {2}", msg.QuestionID, msg.SurveyID, ret);

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get a list of the Face surveys the logged in user can interview
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public GetAgentFaceSurveysMsgOut GetAgentFaceSurveys(GetAgentFaceSurveysMsgIn msg)
        {
            try
            {
                GetAgentFaceSurveysMsgOut msgOut = new GetAgentFaceSurveysMsgOut();
                // Receives the survey array for the agent identified by the token.
                object surveys = new VariantWrapper(new object());

                int ret = FieldAPI.GetAgentFaceSurveys(msg.Token, ref surveys);
                Debug.WriteLine("GetAgentFaceSurveys result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    if (surveys != null)
                    {
                        Debug.WriteLine("Retrieved {0} surveys for the agent", (surveys as object[]).Length);

                        XElement surveysXml = new XElement("Surveys");

                        foreach (Survey survey in (surveys as System.Array))
                        {
                            XElement elmSurvey = new XElement("Survey");
                            elmSurvey.Add(new XAttribute("ID", survey.lID));
                            elmSurvey.Add(new XElement("Name", survey.strName));
                            elmSurvey.Add(new XElement("Description", survey.strDescription));
                            // Extends the GetSurveys element shape with Revision and Quota
                            // children; XElement formats the revision value itself.
                            elmSurvey.Add(new XElement("Revision", survey.datLastRevision));
                            elmSurvey.Add(new XElement("Quota", survey.strQuota));
                            surveysXml.Add(elmSurvey);
                        }
                        msgOut.XML = surveysXml.ToString();
                    }
                }
                else
                {
                    Debug.WriteLine("Failed to retrieve surveys from the CCA - error code: {0}", ret);
                    msgOut.SyvonixFaultInfo = string.Format("Failed to retrieve surveys from the CCA - error code: {0}", ret);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Add the supplied Face interview to the CCA
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public AddFaceInterviewMsgOut AddFaceInterview(AddFaceInterviewMsgIn msg)
        {
            try
            {
                AddFaceInterviewMsgOut msgOut = new AddFaceInterviewMsgOut();

                // Write it to the interview log
                CheckSaveInterviewToFile((int)msg.SurveyID, msg.InterviewXML, false);

                // The interview is logged to file before the API call, so a copy exists even when
                // the call fails or throws; isStream false keeps the "(Stream)" marker out of the
                // file name.
                int ret = FieldAPI.AddFaceInterview(msg.Token, msg.SurveyID, msg.InterviewXML);
                Debug.WriteLine("AddFaceInterview result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                msgOut.eSyvonixFieldAPIError = error;

                // Set any extra error information
                if (error != eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    Debug.WriteLine("Failed to Add interview the CCA - error code: {0}", ret);
                    msgOut.SyvonixFaultInfo = string.Format("Failed to Add interview the CCA - error code: {0}", ret);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Get the filename of the requested image/resource from the CCA.
        /// </summary>
        /// <param name="token">The authentication token</param>
        /// <param name="surveyID">The sruvey ID in which to look for the resource</param>
        /// <param name="resourceID">The resource ID to retrieve</param>
        /// <param name="signature">The signature of the requested resource</param>
        /// <param name="resourcePath">Will contain the full file system path to the resource</param>
        /// <param name="errorCode">Error code</param>
        /// <param name="errorInfo">If an error occurred, extra information about the error will be placed here</param>
        /// <param name="fieldAPIErrorCode">The raw error code from the CCA API</param>
        /// <returns>Returns true if successful, otherwise false</returns>
        private bool GetSurveyResource(string token, long surveyID, long resourceID,
                                        out int signature, out string resourcePath,
                                        out eSyvonixFieldAPIErrors errorCode, out string errorInfo, out int fieldAPIErrorCode)
        {
            // Every out parameter except errorCode is given a value before the try, so all of them
            // are assigned on every path, including the exception path.
            signature = 0;
            resourcePath = System.String.Empty;
            errorInfo = string.Empty;
            fieldAPIErrorCode = 0;

            try
            {
                // The resource directory under the application's physical root is passed in as the
                // starting value; on success the API sends back the full path of the written file
                // through the same argument.
                resourcePath = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, Settings.Default.ResourceDirectory);
                object resource = new VariantWrapper(resourcePath);
                // This overload passes 0 and a directory path, while the byte overload passes 1
                // and null; the signature comes back by reference.
                fieldAPIErrorCode = FieldAPI.GetSurveyResource(token, surveyID, resourceID, 0, ref signature, ref resource);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), fieldAPIErrorCode) ? (eSyvonixFieldAPIErrors)fieldAPIErrorCode : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                errorCode = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    // On success the out path is replaced by the value the API returned. On
                    // failure resourcePath still holds the directory path set above.
                    resourcePath = ((string)resource);
                    return true;
                }
                else
                {
                    errorInfo = string.Format("Failed to retrieve the requested resource from the CCA. Survey ID: {0}. Resource ID: {1}. Error code: {2}", surveyID, resourceID, fieldAPIErrorCode);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are converted into a false result with eERR_UNKNOWN and the exception
                // text; fieldAPIErrorCode keeps its last value, 0 if the call itself threw.
                errorCode = eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                errorInfo = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Get the bytes of the requested image/resource from the CCA.
        /// </summary>
        /// <param name="token">The authentication token</param>
        /// <param name="surveyID">The sruvey ID in which to look for the resource</param>
        /// <param name="resourceID">The resource ID to retrieve</param>
        /// <param name="signature">The signature of the requested resource</param>
        /// <param name="resourceBytes">Will contain the bytes of the resource file</param>
        /// <param name="errorCode">Error code</param>
        /// <param name="errorInfo">If an error occurred, extra information about the error will be placed here</param>
        /// <param name="fieldAPIErrorCode">The raw error code from the CCA API</param>
        /// <returns>Returns true if successful, otherwise false</returns>
        private bool GetSurveyResource(string token, long surveyID, long resourceID,
                                        out int signature, out byte[] resourceBytes,
                                        out eSyvonixFieldAPIErrors errorCode, out string errorInfo, out int fieldAPIErrorCode)
        {
            // All outputs except errorCode are given starting values before the try, as in the
            // path overload; resourceBytes stays null on every failure path.
            signature = 0;
            resourceBytes = null;
            errorInfo = string.Empty;
            fieldAPIErrorCode = 0;

            try
            {
                // Starts as null, with no VariantWrapper, unlike the path overload.
                object resource = null;
                // Passes 1 rather than 0, and the resource comes back as the ref value, which is
                // cast to a byte array below.
                fieldAPIErrorCode = FieldAPI.GetSurveyResource(token, surveyID, resourceID, 1, ref signature, ref resource);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), fieldAPIErrorCode) ? (eSyvonixFieldAPIErrors)fieldAPIErrorCode : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                errorCode = error;

                // Set any extra error information
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    // A direct cast: a returned value that is not a byte array throws and is
                    // turned into a false result by the catch.
                    resourceBytes = (byte[])resource;
                    return true;
                }
                else
                {
                    errorInfo = string.Format("Failed to retrieve the requested resource from the CCA. Survey ID: {0}. Resource ID: {1}. Error code: {2}", surveyID, resourceID, fieldAPIErrorCode);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Same exception handling as the path overload: false with eERR_UNKNOWN and the
                // exception text.
                errorCode = eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                errorInfo = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the resource contents in the response by asking the API to write the file, then
        /// reading that file back from disk.
        /// </summary>
        public GetSurveyResourceMsgOut GetSurveyResource(GetSurveyResourceMsgIn msg)
        {
            try
            {
                GetSurveyResourceMsgOut msgOut = new GetSurveyResourceMsgOut();

                int signature;
                string path;
                eSyvonixFieldAPIErrors errorCode;
                string errorInfo;
                int fieldAPIErrorCode;

                // Uses the path overload; errorInfo is collected but this method builds its own
                // fault text from the raw code instead.
                if (GetSurveyResource(msg.Token, msg.SurveyID, msg.ResourceID, out signature, out path, out errorCode, out errorInfo, out fieldAPIErrorCode))
                {
                    // Check the file is still readable
                    if (File.Exists(path))
                    {
                        // stream the image to the client
                        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                        using (var reader = new BinaryReader(stream))
                            msgOut.ResourceByteStream = reader.ReadBytes((int)stream.Length);
                        // Checksum carries the signature the API returned with the resource.
                        msgOut.Checksum = signature;
                    }
                    else
                    {
                        // The API reported success but the file at the returned path is missing,
                        // so the response gets eERR_FILE_NOT_EXIST rather than the API's code.
                        msgOut.SyvonixFaultInfo = "Obtained the resource from the CCA, but the file is no longer readable.";
                        msgOut.eSyvonixFieldAPIError = eSyvonixFieldAPIErrors.eERR_FILE_NOT_EXIST;
                    }
                }
                else
                {
                    // The mapped enum from the helper is reported, together with the raw code in
                    // the fault text.
                    msgOut.eSyvonixFieldAPIError = errorCode;
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the resource from the CCA - error code: {0}", fieldAPIErrorCode);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Builds the base URL of the service by keeping the endpoint's absolute URI up to and
        /// including its last slash; for an endpoint ending in "app/Service.svc" the result ends in
        /// "app/".
        /// </summary>
        private static string GetApplicationUrl() 
        {
            // Depends on OperationContext.Current, so this only works inside a WCF operation.
            string uri = OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri.AbsoluteUri;
            int index = uri.LastIndexOf('/');
            if (index >= 0) {
                return uri.Substring(0, index + 1);
            }
            // Reached only when the absolute URI contains no slash at all.
            throw new System.Exception("Service not hosted in IIS."); 
        }

        /// <summary>
        /// Like GetSurveyResource, but returns a URL to the file under the resource directory
        /// instead of its bytes, built from the application URL, the configured directory name and
        /// the file's name.
        /// </summary>
        public GetSurveyResourceAsURIMsgOut GetSurveyResourceAsURI(GetSurveyResourceAsURIMsgIn msg)
        {
            try
            {
                GetSurveyResourceAsURIMsgOut msgOut = new GetSurveyResourceAsURIMsgOut();

                int signature;
                string path;
                eSyvonixFieldAPIErrors errorCode;
                string errorInfo;
                int fieldAPIErrorCode;

                // The file must stay in the resource directory for the returned URL to resolve,
                // since the URL names only the directory and file name.
                if (GetSurveyResource(msg.Token, msg.SurveyID, msg.ResourceID, out signature, out path, out errorCode, out errorInfo, out fieldAPIErrorCode))
                {
                    // Check the file is still readable
                    if (File.Exists(path))
                    {
                        // return the URI of the image to the client
                        msgOut.URI = string.Format("{0}/{1}/{2}", GetApplicationUrl(), Settings.Default.ResourceDirectory, Path.GetFileName(path));
                        // As in the byte variant, the checksum is the signature returned by the
                        // API.
                        msgOut.Checksum = signature;
                    }
                    else
                    {
                        msgOut.SyvonixFaultInfo = "Obtained the resource from the CCA, but the file is no longer readable.";
                        msgOut.eSyvonixFieldAPIError = eSyvonixFieldAPIErrors.eERR_FILE_NOT_EXIST;
                    }
                }
                else
                {
                    msgOut.eSyvonixFieldAPIError = errorCode;
                    msgOut.SyvonixFaultInfo = string.Format("Failed to obtain the resource from the CCA - error code: {0}", fieldAPIErrorCode);
                }

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns the raw resource bytes from the byte overload of the helper; any failure, from
        /// the API or an exception, yields null with no error detail for the caller.
        /// </summary>
        public byte[] GetSurveyResourceBytes(GetSurveyResourceBytesMsgIn msg)
        {
            try
            {
                int signature;
                byte[] bytes;
                eSyvonixFieldAPIErrors errorCode;
                string errorInfo;
                int fieldAPIErrorCode;

                // Unlike GetSurveyResource, nothing is written or read on disk here; the bytes
                // come straight from the API.
                if (GetSurveyResource(msg.Token, msg.SurveyID, msg.ResourceID, out signature, out bytes, out errorCode, out errorInfo, out fieldAPIErrorCode))
                {
                    return bytes;
                }
                else
                {
                    // API failures are not logged here; only exceptions reach the event log.
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                // Exceptions are logged and swallowed, so this operation never faults.
                return null;
            }
        }

        /// <summary>
        /// RESTful image endpoint: returns the resource bytes as a stream, or null with an HTTP
        /// status describing the failure.
        /// </summary>
        public Stream GetSurveyResourceStream(string token, int surveyID, int resourceID)
        {
            // set the MIME type
            WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";

            // The content type is set before this block, so error responses also carry the
            // image/jpeg type.
            try
            {
                int signature;
                byte[] bytes;
                eSyvonixFieldAPIErrors errorCode;
                string errorInfo;
                int fieldAPIErrorCode;

                if (GetSurveyResource(token, surveyID, resourceID, out signature, out bytes, out errorCode, out errorInfo, out fieldAPIErrorCode))
                {
                    // The whole resource is held in memory; the MemoryStream wraps the byte array
                    // directly.
                    return new MemoryStream(bytes);
                }
                else
                {
                    // An expired login becomes 401 so clients can log in again; every other
                    // failure becomes 500. Both put the helper's errorInfo into the status
                    // description.
                    if (errorCode == eSyvonixFieldAPIErrors.eERR_LOGIN_EXPIRED)
                    {
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                        WebOperationContext.Current.OutgoingResponse.StatusDescription = errorInfo;
                    }
                    else
                    {
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                        WebOperationContext.Current.OutgoingResponse.StatusDescription = errorInfo;
                    }
                    // A null stream with the status set above is the failure signal for HTTP
                    // clients.
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                // Exceptions are logged and turned into a null response without changing the
                // status code.
                return null;
            }
        }

        /// <summary>
        /// Returns the caller's text in a fixed sentence as a plain-text UTF-8 stream.
        /// </summary>
        public Stream EchoWithGet(string text)
        {
            try
            {
                string resultString = string.Format("You said '{0}'", text);

                // Set so web clients treat the body as text rather than the default response type.
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain";
                return new MemoryStream(Encoding.UTF8.GetBytes(resultString));
            }
            catch (System.Exception ex)
            {
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Parse the supplied assembly's name to find it's version number
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        private static Version ParseVersionNumber(Assembly assembly)
        {
            // Rebuilds an AssemblyName from the full display name to read its Version.
            var name = new AssemblyName(assembly.FullName);
            return name.Version;
        }

        /// <summary>
        /// Get the version number of the service
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public GetServiceVersionMsgOut GetServiceVersion(GetServiceVersionMsgIn message)
        {
            try
            {
                GetServiceVersionMsgOut msgOut = new GetServiceVersionMsgOut();

                // Reads the version of the assembly containing this code, not that of the calling
                // process.
                var version = ParseVersionNumber(Assembly.GetExecutingAssembly());

                msgOut.Major = version.Major;
                msgOut.Minor = version.Minor;
                msgOut.Build = version.Build;
                msgOut.Revision = version.Revision;

                return msgOut;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Builds one Agent element with the same shape as AppendAgent, but returns it rather than
        /// adding it to a parent.
        /// </summary>
        private XElement GetAgentElement(Agent agent)
        {
            XElement ret = new XElement("Agent");
            ret.Add(new XAttribute("agentID", agent.lID));
            ret.Add(new XElement("FirstName", agent.strFirstname));
            ret.Add(new XElement("LastName", agent.strSurname));
            return ret;
        }

        /// <summary>
        /// RESTful variant of GetAgentList that returns an XML document or a plain message as a
        /// UTF-8 stream instead of a response message.
        /// </summary>
        public Stream WebGetAgentList()
        {
            try
            {
                string retVal;

                object agents = new VariantWrapper(new object());
                int ret = FieldAPI.GetAgentList(ref agents);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;

                // No status code or content type is set on either branch, so clients must tell
                // success from failure by the body text.
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    XElement agentsElement = new XElement("Agents");

                    object[] agentArray = (object[])agents;
                    if (agentArray != null)
                    {
                        foreach (Agent agent in agentArray)
                        {
                            agentsElement.Add(GetAgentElement(agent));
                            Debug.WriteLine("Agent: {0} {1}, {2}", agent.strFirstname, agent.strSurname, agent.lID);
                        }
                    }
                    // The Agents element is wrapped in an element named "xml" and serialised
                    // through XDocument.ToString, which omits the XML declaration.
                    XDocument document = new XDocument(new XElement("xml", agentsElement));
                    retVal = document.ToString();
                }
                else
                    retVal = string.Format("Failed to obtain the agent list from the CCA - error code: {0}", ret);

                // Both the XML and the failure message are returned the same way, as UTF-8 bytes
                // in a memory stream.
                return new MemoryStream(Encoding.UTF8.GetBytes(retVal));
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex);
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Accepts a multipart upload after checking the token, and saves each file part through
        /// SaveStreamToFile.
        /// </summary>
        public bool Upload(Stream stream, string token)
        {
            try
            {
                // Only a logged in agent may write files to the server
                object surveys = new VariantWrapper(new object());
                // The token is checked by asking the API for the caller's surveys; the survey list
                // itself is discarded.
                int ret = FieldAPI.GetSurveys(token, ref surveys);
                if (ret != (int)eSyvonixFieldAPIErrors.eNO_ERROR)
                    throw new WebFaultException<string>(string.Format("Upload refused - the token was not accepted by the CCA - error code: {0}", ret), HttpStatusCode.Unauthorized);

                // Blocks on the async parser with Result, so a failure inside it arrives wrapped
                // in an AggregateException. The content type must carry the multipart boundary, or
                // parsing fails. The parser never returns false, so the result is true or an
                // exception.
                return ParseFilesAsync(stream, WebOperationContext.Current.IncomingRequest.ContentType, SaveStreamToFile).Result;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Name of the XML entry inside the archive: survey 42 with isStream true gives "Task
        /// 000042 (Stream) Interview [timestamp].xml". D6 pads to six digits and never truncates
        /// longer IDs.
        /// </summary>
        private static string GetInterviewZipEntryFileName(int surveyID, bool isStream)
        {
            // The timestamp uses hyphens instead of colons because colons are not allowed in
            // Windows file names; the entry name and the archive name each read the clock
            // separately, so their timestamps can differ.
            return string.Format("Task {0:D6} {1}Interview [{2}].xml", surveyID, isStream ? "(Stream) " : string.Empty, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss.ffff"));
        }

        /// <summary>
        /// Full path of the zip archive in the configured interview directory, named like the entry
        /// but with a .zip extension.
        /// </summary>
        private static string GetInterviewZipFilePath(int surveyID, bool isStream)
        {
            // Path.Combine uses the configured directory as given; it is not created here, so a
            // missing directory makes the save fail and be logged.
            return Path.Combine(Settings.Default.FaceInterviewDirectory, string.Format("Task {0:D6} {1}Interview [{2}].zip", surveyID, isStream ? "(Stream) " : string.Empty, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss.ffff")));
        }

        /// <summary>
        /// Writes the interview archive only when interview logging is enabled in settings; the
        /// save result is ignored, so a failed save never stops the interview from being sent to
        /// the API.
        /// </summary>
        private void CheckSaveInterviewToFile(int surveyID, string interviewXML, bool isStream = true)
        {
            // Settings are read on every call.
            if (Settings.Default.IsLogFaceInterviews)
            {
                SaveInterviewToFile(surveyID, interviewXML, isStream);
            }
        }

        /// <summary>
        /// Zips the interview XML in memory and writes the archive to disk, returning true on
        /// success and false after logging any exception.
        /// </summary>
        private bool SaveInterviewToFile(int surveyID, string interviewXML, bool isStream = true)
        {
            try
            {
                // The archive is built in memory first so that nothing is written to the target
                // file unless the archive was completed.
                using (MemoryStream memStream = new MemoryStream())
                {
                    // Create the new zip file and save it to disk
                    using (ZipArchive archive = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                    {
                        // Write the interview string to the zip file
                        using (var interviewFileStream = archive.CreateEntry(GetInterviewZipEntryFileName(surveyID, isStream)).Open())
                        {
                            // UTF8Encoding created with no arguments writes no byte order mark, so
                            // the entry holds just the XML text.
                            using (var xmlStreamWriter = new StreamWriter(interviewFileStream, new UTF8Encoding()))
                            {
                                xmlStreamWriter.Write(interviewXML);
                            }
                        }
                    }

                    // The archive must be disposed before this point because it writes its central
                    // directory on disposal; leaveOpen true keeps memStream usable afterwards, and
                    // the rewind copies from the start.
                    memStream.Seek(0, SeekOrigin.Begin);
                    // FileMode.Create replaces any existing file with the same name, for example
                    // one saved for the same survey with the same timestamp.
                    using (var stream = new FileStream(GetInterviewZipFilePath(surveyID, isStream), FileMode.Create, FileAccess.Write))
                    {
                        memStream.CopyTo(stream);
                        // Returning inside the using blocks still disposes both streams, so the
                        // file is closed before the caller continues.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                string errorString = String.Format("An exception occurred when trying to write a Face interview to disk.\n\tSurveyID: {0}\n\tException:\n{1}", surveyID, ex);
                WriteToEventLog(errorString, EventLogEntryType.Error);
                Debug.WriteLine(errorString);
            }

            // Reached only after a caught exception.
            return false;
        }

        /// <summary>
        /// RESTful interview upload: takes the first part of a multipart body as the interview XML,
        /// optionally archives it, sends it to the API and reports the result as a response object
        /// or a WebFaultException carrying one.
        /// </summary>
        public SurveyServiceResponse<List<string>> AddFaceInterviewByStream(Stream interviewStream, String surveyID, String token)
        {
            try
            {
                // Parse the survey ID
                int surveyIdInt;
                // The survey ID arrives as text from the request; a non-numeric value is rejected
                // with 400 before the body is read.
                if(!int.TryParse(surveyID, out surveyIdInt))
                {
                    string errorString = string.Format("Unable to add interview - the supplied surveyID parameter '{0}' was not convertible to a number.", surveyID);
                    WriteToEventLog(errorString, EventLogEntryType.Error);
                    // This typed fault is skipped by the logging in the catch block below because
                    // it was already logged here.
                    throw new WebFaultException<SurveyServiceResponse<List<string>>>(new SurveyServiceResponse<List<string>> { APIResult = APIResult.Failed, Message = errorString }, HttpStatusCode.BadRequest);
                }

                // Parse the supplied stream
                var filesTask = ParseFilesToStringsAsync(interviewStream, WebOperationContext.Current.IncomingRequest.ContentType, 1);

                // Check we got al least one interview
                if (filesTask.Result.Item1 == false || filesTask.Result.Item2.Count == 0)
                {
                    // Reached when the body parsed but held no parts; a parse failure throws
                    // instead, since the parser never returns false.
                    string errorString = string.Format("Failed to obtain interview XML string from the supplied stream.\n\tSurvey ID: {0}", surveyID);
                    WriteToEventLog(errorString, EventLogEntryType.Error);
                    throw new WebFaultException<SurveyServiceResponse<List<string>>>(new SurveyServiceResponse<List<string>> { APIResult = APIResult.Failed, Message = errorString }, HttpStatusCode.BadRequest);
                }

                // Only the first part is used; the parser was asked for at most one.
                string interviewXml = filesTask.Result.Item2[0];
                Debug.WriteLine(interviewXml);

                // Write it to the interview log
                CheckSaveInterviewToFile(surveyIdInt, interviewXml, true);

                // Send the interview to the CCA
                int ret = FieldAPI.AddFaceInterview(token, surveyIdInt, interviewXml);
                Debug.WriteLine("AddFaceInterview result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                // Success returns a response object; an expired login becomes a 401 fault and
                // every other code a 500 fault, each carrying the raw code in the message.
                switch (error)
                {
                    case eSyvonixFieldAPIErrors.eNO_ERROR:
                        return new SurveyServiceResponse<List<string>> { APIResult = APIResult.Succeeded, Message = "Added interview to the CCA." };
                    // Kept apart from the default case so clients can tell a session that needs a
                    // new login from other failures.
                    case eSyvonixFieldAPIErrors.eERR_LOGIN_EXPIRED:
                        string msg = string.Format("Failed to Add interview the CCA - error code: {0}", ret);
                        throw new WebFaultException<SurveyServiceResponse<List<string>>>(new SurveyServiceResponse<List<string>> { APIResult = APIResult.Failed, Message = msg }, HttpStatusCode.Unauthorized);
                    default:
                        Debug.WriteLine("Failed to Add interview the CCA - error code: {0}", ret);
                        string errorMessage = string.Format("Failed to Add interview the CCA - error code: {0}", ret);
                        throw new WebFaultException<SurveyServiceResponse<List<string>>>(new SurveyServiceResponse<List<string>> { APIResult = APIResult.Failed, Message = errorMessage }, HttpStatusCode.InternalServerError);
                }
            }
            catch (System.Exception ex)
            {
                // Typed faults raised above pass through without a second log entry; any other
                // exception, including an AggregateException from the blocked parse, is logged.
                // All of them are rethrown.
                if (!(ex is WebFaultException<SurveyServiceResponse<List<string>>>))
                {
                    Debug.WriteLine(ex.ToString());
                    WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                    ex
                                                    ), EventLogEntryType.Error);
                }
                throw;
            }
        }

        /// <summary>
        /// Variant of AddFaceInterviewByStream that reads the whole body as the interview XML
        /// instead of parsing multipart content, and that does not archive the interview to file.
        /// </summary>
        public SurveyServiceResponse<List<string>> AddFaceInterviewByStreamEx(Stream interviewStream, String surveyID, String token)
        {
            try
            {
                // Parse the survey ID
                int surveyIdInt;
                // A bad survey ID is raised as a string fault with 400; unlike the other variant,
                // the catch below also logs it.
                if (!int.TryParse(surveyID, out surveyIdInt))
                    throw new WebFaultException<string>(string.Format("Supplied surveyID parameter '{0}' was not convertible to a number.", surveyID), HttpStatusCode.BadRequest);

                // Parse the supplied stream
                string interviewXml;
                // Disposing the reader also closes the request stream; the reader detects the
                // encoding from a byte order mark and defaults to UTF-8.
                using (var interviewSR = new StreamReader(interviewStream))
                {
                    interviewXml = interviewSR.ReadToEnd();
                    Debug.WriteLine(interviewXml);
                }

                // Send the interview to the CCA
                int ret = FieldAPI.AddFaceInterview(token, surveyIdInt, interviewXml);
                Debug.WriteLine("AddFaceInterview result: {0}", ret);

                // Set the return code
                eSyvonixFieldAPIErrors error = System.Enum.IsDefined(typeof(eSyvonixFieldAPIErrors), ret) ? (eSyvonixFieldAPIErrors)ret : eSyvonixFieldAPIErrors.eERR_UNKNOWN;
                // API failures are returned as a Failed response with a normal status, not thrown
                // as faults, unlike AddFaceInterviewByStream.
                if (error == eSyvonixFieldAPIErrors.eNO_ERROR)
                {
                    return new SurveyServiceResponse<List<string>> { APIResult = APIResult.Succeeded, Message = "Added interview to the CCA." };
                }
                else
                {
                    Debug.WriteLine("Failed to Add interview the CCA - error code: {0}", ret);
                    return new SurveyServiceResponse<List<string>> { APIResult = APIResult.Failed, Message = string.Format("Failed to Add interview the CCA - error code: {0}", ret) };
                }
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// File processor used by Upload: writes one uploaded part under a fixed directory, keeping
        /// only the final file name component.
        /// </summary>
        public void SaveStreamToFile(string name, Stream data)
        {
            try
            {
                // Content-Disposition file names often arrive quoted, so quotes are trimmed first;
                // Path.GetFileName then drops any directory part, so a name like "dir\report.xml"
                // is saved as report.xml. File.Create replaces an existing file of the same name.
                using (FileStream fileStream = File.Create(string.Format(@"D:\SurveyService\{0}", Path.GetFileName(name.Trim('"')))))
                {
                    data.CopyTo(fileStream);
                }
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Reads a multipart body and calls fileProcessor once per part that has a file name, with
        /// the part's stream open only for that call.
        /// </summary>
        public async Task<bool> ParseFilesAsync(Stream data, string contentType, Action<string, Stream> fileProcessor)
        {
            try
            {
                // The content type must include the multipart boundary; Parse throws on an invalid
                // value and ReadAsMultipartAsync throws on non-multipart content, and both are
                // logged and rethrown below.
                var provider = await new StreamContent(data) { Headers = { ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType) } }.ReadAsMultipartAsync();

                // iterate through the multi-part message for File's and process
                foreach (var item in provider.Contents)
                {
                    // ContentDisposition is read without a null check, so a part with no
                    // Content-Disposition header throws.
                    var filename = item.Headers.ContentDisposition.FileName;

                    // Parts without a file name, such as plain form fields, are skipped.
                    if (!String.IsNullOrWhiteSpace(filename))
                    {
                        using (var stream = await item.ReadAsStreamAsync())
                        {
                            fileProcessor(filename, stream);
                        }
                    }
                }

                // True is the only value returned; every failure surfaces as an exception.
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Reads up to maxFiles parts of a multipart body as strings, in order, regardless of file
        /// names, returning true and the list or throwing.
        /// </summary>
        public async Task<Tuple<bool, IList<string>>> ParseFilesToStringsAsync(Stream data, string contentType, int maxFiles)
        {
            try
            {
                List<string> strings = new List<string>();
                // Parsed the same way as in ParseFilesAsync, with the same requirement that the
                // content type carries the boundary.
                var provider = await new StreamContent(data) { Headers = { ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType) } }.ReadAsMultipartAsync();

                // iterate through the multi-part message for File's and process
                int fileCount = 0;
                foreach (var item in provider.Contents)
                {
                    // Every part counts, including parts without a file name, unlike
                    // ParseFilesAsync.
                    using (var stream = await item.ReadAsStreamAsync())
                    {
                        // The reader uses UTF-8 unless a byte order mark says otherwise; the part
                        // stream is disposed by the using block around it.
                        StreamReader reader = new StreamReader(stream);
                        strings.Add(reader.ReadToEnd());
                    }
                    // The count is checked after a part is read, so at least one part is always
                    // read: with maxFiles 1 the loop stops after the first part, and with 0 or
                    // less it also stops after the first.
                    if (++fileCount >= maxFiles)
                        break;
                }

                // Item1 is always true here; callers that test it for false are testing a case
                // this method never produces.
                return new Tuple<bool, IList<string>>(true, strings);
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                WriteToEventLog(string.Format("Exception occurred in {0}:\n{1}",
                                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                ex
                                                ), EventLogEntryType.Error);
                throw;
            }
        }
    }
}
