// Stand-in for System.ServiceModel.Web.WebFaultException<T> of the .NET Framework, which Mono's
// System.ServiceModel.Web does not have: a fault carrying its detail and an HTTP status code.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(detail, statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
