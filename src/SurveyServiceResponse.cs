/*
 * Defines a serializable response envelope that pairs an API result and message with a typed
 * payload.
 */
using System;
using System.Runtime.Serialization;

namespace Design.SurveyService
{
    [DataContract]
    public class SurveyServiceResponse<T>
    {
        [DataMember]
        public APIResult APIResult { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public T Data { get; set; }

        public override string ToString()
        {
            // Data is left out of the text; the message appears quoted on a second line.
            return (String.Format("APIResult: {0}\nMessage: '{1}'", APIResult, Message));
        }
    }
}
