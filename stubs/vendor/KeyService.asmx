<%@ WebService Language="C#" Class="VendorStandIn.KeyService" %>
// Stand-in for the vendor's licence key web service (RalbeTo.Licensing.KeyService, the installer's
// "get demo key" button). It is a licence server, so it always refuses: GetDemoKey answers with a
// SOAP fault, which the caller's catch turns into its own message. It issues no key.

using System.Web.Services;
using System.Web.Services.Protocols;

namespace VendorStandIn
{
	[WebService(Namespace="http://www.vendor.example/webservices/")]
	public class KeyService : WebService
	{
		[WebMethod]
		public string GetDemoKey()
		{
			throw new SoapException("No demo keys are issued.", SoapException.ServerFaultCode);
		}
	}
}
