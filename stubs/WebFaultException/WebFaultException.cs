// Stand-in for System.ServiceModel.Web's WebFaultException<T>, which Mono's runtime assembly lacks. As in .NET, it
// derives from FaultException<T>.
using System.Net;

namespace System.ServiceModel.Web
{
    // What the WebFaultBehavior stand-in reads from the exception
    internal interface IWebFault
    {
        HttpStatusCode StatusCode { get; }

        object DetailObject { get; }
    }

    public class WebFaultException<T> : FaultException<T>, IWebFault
    {
        public HttpStatusCode StatusCode { get; private set; }

        object IWebFault.DetailObject { get { return Detail; } }

        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(detail, statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }
}
