// Stand-in for System.ServiceModel.Web's WebFaultException and WebFaultException<T>, which Mono's runtime assembly lacks.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException : FaultException
    {
        public HttpStatusCode StatusCode { get; private set; }

        internal virtual object DetailObject { get { return null; } }

        protected WebFaultException(HttpStatusCode statusCode)
            : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }

    public class WebFaultException<T> : WebFaultException
    {
        public T Detail { get; private set; }

        internal override object DetailObject { get { return Detail; } }

        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(statusCode)
        {
            Detail = detail;
        }
    }
}
