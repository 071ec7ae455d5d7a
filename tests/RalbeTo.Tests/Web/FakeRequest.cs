using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;

namespace RalbeTo.Tests.Web
{
	/// <summary>
	/// A request in the test's own application domain (no hosting): HttpContext.Current for the code under test,
	/// optionally signed in as a user (the forms identity Context.SignIn gives), with the response's headers and
	/// bytes kept when it is flushed.
	/// </summary>
	public class FakeRequest : SimpleWorkerRequest
	{
		public readonly MemoryStream Body = new MemoryStream();
		public readonly NameValueCollection Headers = new NameValueCollection();
		private readonly string page;

		private FakeRequest(string page, string query) : base(page, query, TextWriter.Null)
		{
			this.page = page;
		}

		public override string GetUriPath()
		{
			return "/" + page;
		}

		public override string GetFilePath()
		{
			return "/" + page;
		}

		public override string GetPathInfo()
		{
			return String.Empty;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			Headers.Add(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			Headers.Add(name, value);
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			Body.Write(data, 0, length);
		}

		/// <summary>
		/// Runs <paramref name="action"/> as the request <paramref name="page"/>?<paramref name="query"/>, signed in as
		/// the user of id <paramref name="userID"/> when it is not null, and flushes the response.
		/// </summary>
		public static FakeRequest Run(string page, string query, int? userID, Action<HttpContext> action)
		{
			// outside a hosted application the request reads the application's paths from the AppDomain
			if (AppDomain.CurrentDomain.GetData(".appVPath") == null)
			{
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
			}
			FakeRequest request = new FakeRequest(page, query);
			HttpContext context = new HttpContext(request);
			if (userID.HasValue)
				context.User = new GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket(userID.Value.ToString(), false, 30)), new string[0]);
			HttpContext.Current = context;
			try
			{
				action(context);
				context.Response.Flush();
			}
			finally
			{
				HttpContext.Current = null;
			}
			return request;
		}
	}
}
