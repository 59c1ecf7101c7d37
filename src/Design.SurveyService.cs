/*
 * Defines the data contracts and two WCF service contracts for a survey web service. Most request
 * messages derive from StandardMessageIn and so carry a Token string. GetAgentListMsgIn, the two
 * login requests and GetServiceVersionMsgIn carry no token. Every ...MsgOut response derives from
 * StandardMessageOut and so carries an error code and fault text, and Login and LoginByName return
 * a token in LoginMsgOut. ISurveyService exposes message-based operations plus a few WebGet
 * streams, while IRESTfulSurveyService binds tokens and survey IDs from URI templates around a raw
 * request body.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Xml.XPath;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Net.Http;

namespace Design.SurveyService
{
    #region Messages
    // This class contains all the Message Contracts that are used in the operation declared in the interface
    #region Enums

    [DataContract]
    public enum APIResult
    {
        /// <summary>
        /// Each value is marked EnumMember, so it is serialized by member name; a value lacking the
        /// attribute could not be serialized at all.
        /// </summary>
        [EnumMember]
        Succeeded = 0,
        [EnumMember]
        Failed = 1,
        [EnumMember]
        IncompleteSuccess = 2
    }
    #endregion

    /// <summary>
    /// Base of every ...MsgOut response. Because it is a data contract, each derived response must
    /// also carry DataContract, and these two members are serialized alongside the derived type's
    /// own.
    /// </summary>
    [DataContract]
    public class StandardMessageOut
    {
        /// <summary>
        /// Gives responses built in code a success state, eNO_ERROR with empty rather than null
        /// fault text, so a response left untouched reports no error.
        /// </summary>
        public StandardMessageOut()
        {
            this.eSyvonixFieldAPIError = eSyvonixFieldAPIErrors.eNO_ERROR;
            this.SyvonixFaultInfo = string.Empty;
        }
        /// <summary>
        /// Sent by member name rather than numeric value, so renaming an eSyvonixFieldAPIErrors
        /// member changes what clients receive.
        /// </summary>
        [DataMember]
        public eSyvonixFieldAPIErrors eSyvonixFieldAPIError { get; set; }

        [DataMember]
        public string SyvonixFaultInfo { get; set; }

    }

    [DataContract]
    public class StandardMessageIn
    {
        /// <summary>
        /// DataContractSerializer does not run constructors when deserializing, so this empty
        /// default only applies to instances built in code; a request without a Token element
        /// arrives with Token null.
        /// </summary>
        public StandardMessageIn()
        {
            Token = string.Empty;
        }
        [DataMember]
        public string Token { get; set; }
    }


    /// <summary>
    /// Has no members and no token, so the request body is empty on the wire.
    /// </summary>
    [DataContract]
    public class GetAgentListMsgIn
    {
        public GetAgentListMsgIn()
        {
        }
    }


    [DataContract]
    public class GetAgentListMsgOut : StandardMessageOut
    {
        public GetAgentListMsgOut()
        {
            // Empty rather than null for responses built in code; the same default is used by
            // every XML-carrying response here.
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }



    /// <summary>
    /// Lacks a parameterless constructor, so code must supply both values; deserialization still
    /// works because the serializer bypasses constructors.
    /// </summary>
    [DataContract]
    public class LoginMsgIn
    {
        public LoginMsgIn(long userID, string password)
        {
            UserID = userID;
            Password = password;
        }
        [DataMember]
        public long UserID { get; set; }
        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// Same shape as LoginMsgIn but names the user by string; LoginByName answers it with the same
    /// LoginMsgOut that Login uses.
    /// </summary>
    [DataContract]
    public class LoginByNameMsgIn
    {
        public LoginByNameMsgIn(string username, string password)
        {
            UserName = username;
            Password = password;
        }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string Password { get; set; }
    }

    /// <summary>
    /// Shared reply of Login and LoginByName; besides the inherited error code and fault text,
    /// Token is its only field.
    /// </summary>
    [DataContract]
    public class LoginMsgOut : StandardMessageOut
    {
        public LoginMsgOut()
        {
            Token = string.Empty;
        }
        [DataMember]
        public string Token { get; set; }
    }

    /// <summary>
    /// Adds nothing to StandardMessageIn, so the inherited Token is the whole input.
    /// </summary>
    [DataContract]
    public class LogoutMsgIn : StandardMessageIn
    {
        public LogoutMsgIn()
        {
        }
    }

    [DataContract]
    public class LogoutMsgOut : StandardMessageOut
    {
        public LogoutMsgOut()
        {
        }
    }

    /// <summary>
    /// Needs only the inherited Token; the survey list comes back as one XML string in
    /// GetSurveysMsgOut.
    /// </summary>
    [DataContract]
    public class GetSurveysMsgIn : StandardMessageIn
    {
        public GetSurveysMsgIn()
        {
        }
    }

    [DataContract]
    public class GetSurveysMsgOut : StandardMessageOut
    {
        public GetSurveysMsgOut()
        {
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class GetSurveyMsgIn : StandardMessageIn
    {
        /// <summary>
        /// No constructor default here, so SurveyID is 0 both when built in code and when the
        /// element is missing.
        /// </summary>
        [DataMember]
        public long SurveyID { get; set; }

        public GetSurveyMsgIn() { }
    }

    [DataContract]
    public class GetSurveyMsgOut : StandardMessageOut
    {
        public GetSurveyMsgOut()
        {
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class CreateSurveyMsgIn : StandardMessageIn
    {
        /// <summary>
        /// These defaults hold for instances built in code; a deserialized message missing Name or
        /// Description gets null instead of an empty string.
        /// </summary>
        public CreateSurveyMsgIn()
        {
            Name = string.Empty;
            Description = string.Empty;
            IsUsingSQLServer = false;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool IsUsingSQLServer { get; set; }
    }

    [DataContract]
    public class CreateSurveyMsgOut : StandardMessageOut
    {
        [DataMember]
        public long SurveyID { get; set; }

        /// <summary>
        /// SurveyID is left at 0 until set, as no constructor assigns it.
        /// </summary>
        public CreateSurveyMsgOut() { }
    }

    [DataContract]
    public class UpdateSurveyMsgIn : StandardMessageIn
    {
        /// <summary>
        /// The -1 defaults apply only to instances built in code; a deserialized message missing
        /// SurveyID or QuestionID gets 0, so code must not treat the two cases as the same.
        /// </summary>
        public UpdateSurveyMsgIn()
        {
            XML = string.Empty;
            SurveyID = -1;
            QuestionID = -1;
        }

        [DataMember]
        public long SurveyID { get; set; }

        [DataMember]
        public long QuestionID { get; set; }

        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class UpdateSurveyMsgOut : StandardMessageOut
    {
        public UpdateSurveyMsgOut()
        {
            XML = string.Empty;
        }
        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class GetSurveyQuestionsMsgIn : StandardMessageIn
    {
        [DataMember]
        public long SurveyID { get; set; }

        /// <summary>
        /// Never initialized, so the array is null when the caller omits it.
        /// </summary>
        [DataMember]
        public string[] Shortcuts { get; set; }

        public GetSurveyQuestionsMsgIn() { }
    }

    [DataContract]
    public class GetSurveyQuestionsMsgOut : StandardMessageOut
    {
        public GetSurveyQuestionsMsgOut()
        {
            XML = string.Empty;
        }
        [DataMember]
        public string XML { get; set; }
    }

    /// <summary>
    /// Takes one survey ID besides the token; the lock state comes back as XML in
    /// GetSurveyLocksMsgOut.
    /// </summary>
    [DataContract]
    public class GetSurveyLocksMsgIn : StandardMessageIn
    {
        [DataMember]
        public long SurveyID { get; set; }

        public GetSurveyLocksMsgIn()
        {
        }
    }

    [DataContract]
    public class GetSurveyLocksMsgOut : StandardMessageOut
    {
        public GetSurveyLocksMsgOut()
        {
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class LockSubSurveyMsgIn : StandardMessageIn
    {
        /// <summary>
        /// Like UpdateSurveyMsgIn, the -1 defaults hold only for code-built instances; LockForce is
        /// not set and so takes the enum's zero value.
        /// </summary>
        public LockSubSurveyMsgIn()
        {
            SurveyID = -1;
            QuestionID = -1;
        }

        [DataMember]
        public long SurveyID { get; set; }

        [DataMember]
        public long QuestionID { get; set; }

        /// <summary>
        /// eLockForce declares only eNormal, which is also its zero value, so this field is eNormal
        /// unless set otherwise.
        /// </summary>
        [DataMember]
        public eLockForce LockForce { get; set; }
    }

    [DataContract]
    public class LockSubSurveyMsgOut : StandardMessageOut
    {
        public LockSubSurveyMsgOut()
        {
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }

    /// <summary>
    /// Mirrors LockSubSurveyMsgIn without LockForce, taking the same survey and question pair.
    /// </summary>
    [DataContract]
    public class UnLockSubSurveyMsgIn : StandardMessageIn
    {
        public UnLockSubSurveyMsgIn()
        {
            SurveyID = -1;
            QuestionID = -1;
        }
        [DataMember]
        public long SurveyID { get; set; }
        [DataMember]
        public long QuestionID { get; set; }
    }

    [DataContract]
    public class UnLockSubSurveyMsgOut : StandardMessageOut
    {
        public UnLockSubSurveyMsgOut() { }
    }

    /// <summary>
    /// Needs only the inherited Token; the face surveys come back as XML in
    /// GetAgentFaceSurveysMsgOut.
    /// </summary>
    [DataContract]
    public class GetAgentFaceSurveysMsgIn : StandardMessageIn
    {
        public GetAgentFaceSurveysMsgIn()
        {
        }
    }

    [DataContract]
    public class GetAgentFaceSurveysMsgOut : StandardMessageOut
    {
        public GetAgentFaceSurveysMsgOut()
        {
            XML = string.Empty;
        }

        [DataMember]
        public string XML { get; set; }
    }

    [DataContract]
    public class AddFaceInterviewMsgIn : StandardMessageIn
    {
        public AddFaceInterviewMsgIn()
        {
            SurveyID = -1;
        }

        [DataMember]
        public long SurveyID { get; set; }

        /// <summary>
        /// Unlike most strings in these messages, this has no constructor default and stays null
        /// until set.
        /// </summary>
        [DataMember]
        public string InterviewXML { get; set; }
    }

    [DataContract]
    public class AddFaceInterviewMsgOut : StandardMessageOut
    {
        public AddFaceInterviewMsgOut() { }
    }

    [DataContract]
    public class GetSurveyResourceMsgIn : StandardMessageIn
    {
        [DataMember]
        public long SurveyID { get; set; }

        [DataMember]
        public long ResourceID { get; set; }

        public GetSurveyResourceMsgIn() { }
    }

    /// <summary>
    /// Returned by GetSurveyResource together with a checksum.
    /// </summary>
    [DataContract]
    public class GetSurveyResourceMsgOut : StandardMessageOut
    {
        [DataMember]
        public long Checksum { get; set; }

        /// <summary>
        /// Holds the whole resource in memory, and as a byte array data member it is written as
        /// base64 text by the XML serializer.
        /// </summary>
        [DataMember]
        public byte[] ResourceByteStream { get; set; }

        public GetSurveyResourceMsgOut() { }
    }

    /// <summary>
    /// Adds no members; SurveyID and ResourceID come from GetSurveyResourceMsgIn, and DataContract
    /// is still required here because the base is a data contract.
    /// </summary>
    [DataContract]
    public class GetSurveyResourceAsURIMsgIn : GetSurveyResourceMsgIn
    {
        public GetSurveyResourceAsURIMsgIn() { }
    }

    [DataContract]
    public class GetSurveyResourceAsURIMsgOut : StandardMessageOut
    {
        [DataMember]
        public long Checksum { get; set; }

        [DataMember]
        public string URI { get; set; }

        public GetSurveyResourceAsURIMsgOut() { }
    }

    /// <summary>
    /// Shares the resource request shape, but its operation GetSurveyResourceBytes returns a bare
    /// byte array rather than a StandardMessageOut.
    /// </summary>
    [DataContract]
    public class GetSurveyResourceBytesMsgIn : GetSurveyResourceMsgIn
    {
        public GetSurveyResourceBytesMsgIn() { }
    }

    [DataContract]
    public class GetServiceVersionMsgIn
    {
        public GetServiceVersionMsgIn()
        {
        }
    }

    /// <summary>
    /// The four parts are plain ints left at 0 unless the handler fills them.
    /// </summary>
    [DataContract]
    public class GetServiceVersionMsgOut : StandardMessageOut
    {
        [DataMember]
        public int Major { get; set; }
        [DataMember]
        public int Minor { get; set; }
        [DataMember]
        public int Build { get; set; }
        [DataMember]
        public int Revision { get; set; }

        public GetServiceVersionMsgOut() { }
    }
    #endregion Messages

    /// <summary>
    /// The Namespace sets the XML namespace of this contract's messages, so changing it breaks
    /// clients generated against the current value.
    /// </summary>
    [ServiceContract(Namespace = "http://syvonix.com/webservices/")]
    public interface ISurveyService
    {
        [OperationContract]
        GetAgentListMsgOut GetAgentList(GetAgentListMsgIn message);
        [OperationContract]
        LoginMsgOut Login(LoginMsgIn message);
        [OperationContract]
        LoginMsgOut LoginByName(LoginByNameMsgIn message);
        [OperationContract]
        LogoutMsgOut Logout(LogoutMsgIn message);

        [OperationContract]
        GetSurveysMsgOut GetSurveys(GetSurveysMsgIn msg);
        [OperationContract]
        GetSurveyMsgOut GetSurvey(GetSurveyMsgIn msg);
        [OperationContract]
        CreateSurveyMsgOut CreateSurvey(CreateSurveyMsgIn msg);
        [OperationContract]
        UpdateSurveyMsgOut UpdateSurvey(UpdateSurveyMsgIn msg);

        [OperationContract]
        GetSurveyQuestionsMsgOut GetSurveyQuestions(GetSurveyQuestionsMsgIn msg);
        [OperationContract]
        GetSurveyLocksMsgOut GetSurveyLocks(GetSurveyLocksMsgIn msg);
        [OperationContract]
        LockSubSurveyMsgOut LockSubSurvey(LockSubSurveyMsgIn msg);
        [OperationContract]
        UnLockSubSurveyMsgOut UnLockSubSurvey(UnLockSubSurveyMsgIn msg);

        [OperationContract]
        GetAgentFaceSurveysMsgOut GetAgentFaceSurveys(GetAgentFaceSurveysMsgIn msg);
        [OperationContract]
        AddFaceInterviewMsgOut AddFaceInterview(AddFaceInterviewMsgIn msg);

        [OperationContract]
        GetSurveyResourceMsgOut GetSurveyResource(GetSurveyResourceMsgIn msg);
        [OperationContract]
        GetSurveyResourceAsURIMsgOut GetSurveyResourceAsURI(GetSurveyResourceAsURIMsgIn msg);
        /// <summary>
        /// Returns a bare byte array, so there is no error code or checksum field to report a
        /// failure as there is in GetSurveyResource.
        /// </summary>
        [OperationContract]
        byte[] GetSurveyResourceBytes(GetSurveyResourceBytesMsgIn msg);

        /// <summary>
        /// With WebGet and no UriTemplate, the default template takes the three parameters from
        /// query string values of the same names; the IDs are int here while the message classes
        /// use long.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream GetSurveyResourceStream(string token, int surveyID, int resourceID);

        /// <summary>
        /// Takes its text from the query string; IRESTfulSurveyService declares the same operation.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream EchoWithGet(string text);

        /// <summary>
        /// Takes no parameters and so no token, returning the agent list as a raw stream over HTTP
        /// GET.
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream WebGetAgentList();

        [OperationContract]
        GetServiceVersionMsgOut GetServiceVersion(GetServiceVersionMsgIn message);
    }


    /// <summary>
    /// Shares the namespace of ISurveyService. With the Bare body style each Stream parameter
    /// receives the raw request body, so all other parameters must be bound from the UriTemplate.
    /// </summary>
    [ServiceContract(Namespace = "http://syvonix.com/webservices/")]
    public interface IRESTfulSurveyService
    { 
        /// <summary>
        /// The token comes from the query string and the result is only a bool, so no error code
        /// reaches the caller.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Upload?token={token}", Method = "POST", BodyStyle= WebMessageBodyStyle.Bare)]
        bool Upload(Stream stream, string token);

        /// <summary>
        /// surveyID is a string because UriTemplate path segment variables only bind to string
        /// parameters; the response is written as JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Surveys/ByID/{surveyID}/Interviews/Create?token={token}", Method = "POST", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        SurveyServiceResponse<List<string>> AddFaceInterviewByStream(Stream interviewStream, string surveyID, string token);

        /// <summary>
        /// Same route shape under CreateEx but with no ResponseFormat, so the response uses the
        /// default web message format rather than JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Surveys/ByID/{surveyID}/Interviews/CreateEx?token={token}", Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        SurveyServiceResponse<List<string>> AddFaceInterviewByStreamEx(Stream interviewStream, string surveyID, string token);

        [OperationContract]
        [WebGet]
        Stream EchoWithGet(string text);
    }

    #region eSyvonixFieldAPIErrors
    /// <summary>
    /// The contract name drops the leading e on the wire. Zero is success, the codes -1 through -28
    /// are contiguous, and -10000 stands apart for the client-side case; members travel by name, so
    /// renaming one breaks clients while renumbering affects only code that casts.
    /// </summary>
    [DataContract(Name = "SyvonixFieldAPIErrors")]
    public enum eSyvonixFieldAPIErrors
    {
        [EnumMember]
        eNO_ERROR                   = 0, 
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_SOCKET_NO_READY        = -1,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_NO_REPLY               = -2,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_WRONG_RESPONSE         = -3,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_ENCRYPT_ERROR          = -4,
        /// <summary>Wrong user name or password</summary>
        [EnumMember]
        eERR_INVALID_PASSWORD       = -5,
        /// <summary>The authentication token is not valid anymore</summary>
        [EnumMember]
        eERR_LOGIN_EXPIRED          = -6,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_BAD_POINTER            = -7,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_CANNOT_CREATE_COM_OBJECT = -8,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_UNKNOWN_OBJECT         = -9,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_CANNOT_READ_STRUCTURE  = -10,
        /// <summary>No right to perform this operation</summary>
        [EnumMember]
        eERR_NO_RIGHT               = -11,
        /// <summary>No data to return</summary>
        [EnumMember]
        eERR_NO_DATA                = -12,
        /// <summary>Internal error</summary>
        [EnumMember]
        eERR_INVALID_XML            = -13,
        /// <summary>No rigth for using the API</summary>
        [EnumMember]
        eERR_NO_RIGHT_TO_API        = -14,
        /// <summary>The subsurvey is already locked by another user</summary>
        [EnumMember]
        eERR_ALREADY_LOCKED         = -15,
        /// <summary>Another object exists with the same key value</summary>
        [EnumMember]
        eERR_EXISTING_OBJECT        = -16,
        /// <summary>API internal error</summary>
        [EnumMember]
        eERR_UNKNOWN                = -17,
        /// <summary>Access to the CCA's database has failed</summary>
        [EnumMember]
        eERR_DATABASE_ERROR         = -18,
        /// <summary>Access to the CCA's database has failed (for subsurvey locking)</summary>
        [EnumMember]
        eERR_SUBSURVEY_LOCKED       = -19,
        /// <summary>Access to the CCA's database has failed (for subsurvey unlocking)</summary>
        [EnumMember]
        eERR_SUBSURVEY_NOT_LOCKED   = -20,
        /// <summary>TimeOut Behaviour : the subsurvey cannot be locked</summary>
        [EnumMember]
        eERR_LOCK_TIMEOUT           = -21,
        /// <summary>The question is not part of the survey</summary>
        [EnumMember]
        eERR_UNKNOWN_QUESTION       = -22,
        /// <summary>Still not implemented</summary>
        [EnumMember]
        eERR_NOT_IMPLEMENTED_YET    = -23,
        /// <summary>Can't create survey, the "default survey directory" must be set in the SDS</summary>
        [EnumMember]
        eERR_DEFAULT_DIR_NOT_SET_IN_CCA = -24,
        /// <summary>Can't create survey, another one may been created on same name or on same .mdd</summary>
        [EnumMember]
        eERR_DUPLICATE_SURVEY_NAME  = -25,
        /// <summary>Error when trying to update CDD meta data</summary>
        [EnumMember]
        eERR_CANNOT_UPD_METADATA_IN_CCA = -26,
        /// <summary>Can't create survey, another one may been created on same name or on same .mdd</summary>
        [EnumMember]
        eERR_DATABASE_ERROR_IN_CCA  = -27,
        /// <summary>The Field API Service returns this error when the resource (such as image) name is unknown</summary>
        [EnumMember]
        eERR_UNKNOWN_RESOURCE       = -28,
        /// <summary>Internal client error</summary>
        [EnumMember]
        eERR_FILE_NOT_EXIST         = -10000
    }
    #endregion

    #region eCodingProjectRoles
    /// <summary>
    /// Serialized under the contract name CodingProjectRoles; eAgent is the zero value an unset
    /// field takes.
    /// </summary>
    [DataContract(Name = "CodingProjectRoles")]
    public enum eCodingProjectRoles
    {
        [EnumMember]
        eAgent = 0,
        [EnumMember]
        eSupervisor = 1
    }
    #endregion

    #region eLockForce
    /// <summary>
    /// Serialized as LockForce with eNormal as its only member.
    /// </summary>
    [DataContract(Name = "LockForce")]
    public enum eLockForce
    {
        [EnumMember]
        eNormal = 0,
    }
    #endregion

}
