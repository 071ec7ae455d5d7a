/*
 * SOAP client proxy that asks a remote key service for a demo license key; GetDemoKey sends an
 * empty request synchronously and returns the string reply.
 */
namespace RalbeTo.Licensing {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Key ServiceSoap", Namespace="http://www.vendor.example/webservices/")]
    public class KeyService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public KeyService() {
            // Default endpoint; callers can set Url to another address before calling GetDemoKey.
            this.Url = "http://www.vendor.example/webservices/KeyService.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.vendor.example/webservices/GetDemoKey", RequestNamespace="http://www.vendor.example/webservices/", ResponseNamespace="http://www.vendor.example/webservices/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetDemoKey() {
            // Invoke finds the operation through this method's SOAP attribute, so the name must
            // match the service.
            object[] results = this.Invoke("GetDemoKey", new object[0]);
            return ((string)(results[0]));
        }
    }
}
