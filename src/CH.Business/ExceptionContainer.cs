using System;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

namespace CH.Business
{
    /// <summary>
    /// The fault detail a service caller receives when a business call fails.
    /// </summary>
    [DataContract]
    public class ExceptionContainer
    {
        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Message { get; set; }

        public static WebFaultException<ExceptionContainer> PIException(Exception ex, string title)
        {
            return new WebFaultException<ExceptionContainer>(new ExceptionContainer { Title = title, Message = ex.Message }, HttpStatusCode.InternalServerError);
        }
    }
}
