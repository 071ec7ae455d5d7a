<%@ WebService Language="C#" Class="VendorStandIn.MessageService" %>
// Stand-in for the vendor's contact message web service (RalbeTo.Messaging.MessageService, the
// contact message editor of the control panel). It accepts a message, records it as a text file in
// the messages folder of the run's data folder (RALBETO_DATA, else data/ at the repository root) and
// returns a new id for it.

using System;
using System.IO;
using System.Web;
using System.Web.Services;

namespace VendorStandIn
{
	public class Message
	{
		public string Subject;
		public string Body;
	}

	public enum MessageCategory
	{
		None,
		Sales,
		Support,
		Feature,
		General
	}

	[WebService(Namespace="http://www.vendor.example/webservices/")]
	public class MessageService : WebService
	{
		[WebMethod]
		public Guid SendMessage(Message message, MessageCategory category, string returnEmail, string licenseKey, string version)
		{
			string data = Environment.GetEnvironmentVariable("RALBETO_DATA");
			if (data == null || data == String.Empty)
				data = Path.Combine(HttpRuntime.AppDomainAppPath, "../../data");
			string folder = Path.Combine(data, "messages");
			Directory.CreateDirectory(folder);

			Guid id = Guid.NewGuid();
			using (StreamWriter writer = File.CreateText(Path.Combine(folder, id.ToString() + ".txt")))
			{
				writer.WriteLine("Date: " + DateTime.UtcNow.ToString("u"));
				writer.WriteLine("Category: " + category);
				writer.WriteLine("Return email: " + returnEmail);
				writer.WriteLine("License key: " + licenseKey);
				writer.WriteLine("Version: " + version);
				writer.WriteLine("Subject: " + (message == null ? null : message.Subject));
				writer.WriteLine();
				writer.WriteLine(message == null ? null : message.Body);
			}
			return id;
		}
	}
}
