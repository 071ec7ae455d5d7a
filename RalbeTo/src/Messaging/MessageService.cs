/*
 * SOAP client proxy that sends a Message with its category, reply address, license key and version
 * to a remote service, which answers with a Guid.
 */
namespace RalbeTo.Messaging {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Message ServiceSoap", Namespace="http://www.vendor.example/webservices/")]
    public class MessageService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <remarks/>
        public MessageService() {
            // Default endpoint; setting Url afterwards sends calls elsewhere.
            this.Url = "http://www.vendor.example/webservices/MessageService.asmx";
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/webservices/SendMessage", RequestNamespace="http://www.vendor.example/webservices/", ResponseNamespace="http://www.vendor.example/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Guid SendMessage(Message message, MessageCategory category, string returnEmail, string licenseKey, string version) {
            // The arguments follow SendMessage's parameter order, because Invoke maps them by
            // position onto the service operation.
            object[] results = this.Invoke("SendMessage", new object[] {
                        message,
                        category,
                        returnEmail,
                        licenseKey,
                        version});
            // The first result holds the service's return value; the cast throws if it is not a
            // Guid.
            return ((System.Guid)(results[0]));
        }
    }
}
