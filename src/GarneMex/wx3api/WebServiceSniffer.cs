/*
 * Extends the wsService SOAP client to write traffic details to the console without changing its
 * behaviour. Each outgoing message's SOAP action is printed before the base writer is returned.
 * The request timeout is printed before each synchronous or asynchronous response is fetched. The
 * request and reader overrides only pass through to the base class.
 */
using System.Diagnostics;
using System.Web.Services;
using System.ComponentModel;
using System.Web.Services.Protocols;
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Net;

namespace GarneMex.wx3api {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="wsPort", Namespace="urn:ws")]
    public class WebServiceSniffer : wsService {

        protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize) {
            Console.WriteLine(message.Action);
            return base.GetWriterForMessage(message, bufferSize);
        }

        protected override WebRequest GetWebRequest(Uri uri)
            {
            return base.GetWebRequest(uri);
            }

        protected override XmlReader GetReaderForMessage(SoapClientMessage message, int bufferSize) {
            return base.GetReaderForMessage(message, bufferSize);
        }

        protected override WebResponse GetWebResponse(WebRequest request) {
            // WebRequest.Timeout is in milliseconds, so the logged value is the wait allowed for
            // this response.
            Console.WriteLine(request.Timeout);
            return base.GetWebResponse(request);
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result) {
            Console.WriteLine(request.Timeout);
            return base.GetWebResponse(request, result);
        }
    }
}
