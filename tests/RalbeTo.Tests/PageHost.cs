using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace RalbeTo.Tests
{
	/// <summary>
	/// Runs pages in-process through ASP.NET's own hosting: a copy of a web root in an application domain of its
	/// own (ApplicationHost), each request through HttpRuntime.ProcessRequest. Like a browser it keeps the cookies
	/// and the fields of the last page's form, so a postback sends __VIEWSTATE, __EVENTVALIDATION and the other
	/// fields back with the ones a test changes.
	/// </summary>
	public class PageHost : IDisposable
	{
		/// <summary>What the application answered.</summary>
		[Serializable]
		public class Response
		{
			public int Status;
			public NameValueCollection Headers = new NameValueCollection();
			public string Body = String.Empty;
		}

		private string root;
		private Client client;

		/// <summary>
		/// Copies <paramref name="webRoot"/> (its bin/ included) to a new temporary folder, lets
		/// <paramref name="prepare"/> change the copy (web.config and the like), and starts the application at "/" on it.
		/// </summary>
		public static PageHost Start(string webRoot, Action<string> prepare)
		{
			PageHost host = new PageHost();
			host.root = Path.Combine(Path.GetTempPath(), "pagehost-" + Guid.NewGuid().ToString("N"));
			Copy(webRoot, host.root);
			string self = typeof(PageHost).Assembly.Location;
			File.Copy(self, Path.Combine(Path.Combine(host.root, "bin"), Path.GetFileName(self)), true);
			if (prepare != null)
				prepare(host.root);

			host.client = (Client)ApplicationHost.CreateApplicationHost(typeof(Client), "/", host.root);
			return host;
		}

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from))
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		public Response Get(string url)
		{
			return client.Send("GET", url, null);
		}

		/// <summary>
		/// Posts the last page's form to <paramref name="url"/> with the given fields changed: pairs of name and
		/// value; a null value leaves the field out (an unticked box). A button is clicked by giving its name and
		/// text, a LinkButton by "__EVENTTARGET" and its name.
		/// </summary>
		public Response Post(string url, params string[] fields)
		{
			return client.Post(url, fields);
		}

		/// <summary>Unloads the application and deletes the copy.</summary>
		public void Dispose()
		{
			AppDomain.Unload(client.Domain);
			Directory.Delete(root, true);
		}

		/// <summary>The browser's side, in the application's domain: cookies, the last form, requests.</summary>
		internal class Client : MarshalByRefObject
		{
			private Dictionary<string, string> cookies = new Dictionary<string, string>();
			private NameValueCollection form = new NameValueCollection();

			public AppDomain Domain
			{
				get { return AppDomain.CurrentDomain; }
			}

			public override object InitializeLifetimeService()
			{
				return null;
			}

			public Response Post(string url, string[] fields)
			{
				NameValueCollection values = new NameValueCollection(form);
				for (int i = 0; i < fields.Length; i += 2)
				{
					values.Remove(fields[i]);
					if (fields[i + 1] != null)
						values[fields[i]] = fields[i + 1];
				}

				StringBuilder body = new StringBuilder();
				foreach (string name in values.AllKeys)
					body.Append(body.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(values[name]));
				return Send("POST", url, body.ToString());
			}

			public Response Send(string method, string url, string body)
			{
				StringBuilder cookieHeader = new StringBuilder();
				foreach (KeyValuePair<string, string> cookie in cookies)
					cookieHeader.Append(cookieHeader.Length == 0 ? "" : "; ").Append(cookie.Key).Append('=').Append(cookie.Value);

				int q = url.IndexOf('?');
				Request request = new Request(q < 0 ? url.TrimStart('/') : url.Substring(0, q).TrimStart('/'), q < 0 ? String.Empty : url.Substring(q + 1),
					method, body == null ? null : Encoding.UTF8.GetBytes(body), cookieHeader.ToString());
				HttpRuntime.ProcessRequest(request);
				request.Done.WaitOne();

				Response response = request.Response;
				response.Body = Encoding.UTF8.GetString(request.Output.ToArray());
				string[] setCookies = response.Headers.GetValues("Set-Cookie");
				if (setCookies != null)
					foreach (string setCookie in setCookies)
					{
						string pair = setCookie.Split(';')[0];
						int eq = pair.IndexOf('=');
						if (eq > 0)
							cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
					}
				if (response.Body.IndexOf("<form", StringComparison.OrdinalIgnoreCase) != -1)
					form = ReadForm(response.Body);
				return response;
			}

			/// <summary>The fields a browser would send: inputs (not the buttons), ticked boxes, chosen options, text areas.</summary>
			private static NameValueCollection ReadForm(string html)
			{
				NameValueCollection fields = new NameValueCollection();
				foreach (Match input in Regex.Matches(html, @"<input\s[^>]*>", RegexOptions.IgnoreCase))
				{
					string type = Attribute(input.Value, "type") ?? "text";
					string name = Attribute(input.Value, "name");
					if (name == null || type == "submit" || type == "button" || type == "image" || type == "file")
						continue;
					if ((type == "checkbox" || type == "radio") && Attribute(input.Value, "checked") == null)
						continue;
					fields[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : String.Empty);
				}
				foreach (Match select in Regex.Matches(html, @"<select\s([^>]*)>(.*?)</select>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
				{
					MatchCollection options = Regex.Matches(select.Groups[2].Value, @"<option\s[^>]*>", RegexOptions.IgnoreCase);
					Match chosen = null;
					foreach (Match option in options)
						if (chosen == null || Attribute(option.Value, "selected") != null && Attribute(chosen.Value, "selected") == null)
							chosen = option;
					if (chosen != null)
						fields[Attribute("<" + select.Groups[1].Value, "name")] = Attribute(chosen.Value, "value");
				}
				foreach (Match area in Regex.Matches(html, @"<textarea\s([^>]*)>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
					fields[Attribute("<" + area.Groups[1].Value, "name")] = HttpUtility.HtmlDecode(area.Groups[2].Value);
				return fields;
			}

			private static string Attribute(string tag, string name)
			{
				Match m = Regex.Match(tag, @"\s" + name + @"(\s*=\s*(""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+)))?", RegexOptions.IgnoreCase);
				return m.Success ? HttpUtility.HtmlDecode(m.Groups["v"].Value) : null;
			}
		}

		/// <summary>A request with a method, a body and cookies, and a response kept whole.</summary>
		private class Request : SimpleWorkerRequest
		{
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
			public readonly MemoryStream Output = new MemoryStream();
			public readonly Response Response = new Response();
			private string page, query, method, cookieHeader;
			private byte[] body;

			public Request(string page, string query, string method, byte[] body, string cookieHeader)
				: base(page, query, TextWriter.Null)
			{
				this.page = page;
				this.query = query;
				this.method = method;
				this.body = body;
				this.cookieHeader = cookieHeader;
				Response.Status = 200;
			}

			// SimpleWorkerRequest would take what follows the page's first '/' for path info.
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

			public override string GetFilePathTranslated()
			{
				return Path.Combine(GetAppPathTranslated(), page);
			}

			public override string GetRawUrl()
			{
				return "/" + page + (query.Length == 0 ? "" : "?" + query);
			}

			public override string GetHttpVerbName()
			{
				return method;
			}

			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderCookie)
					return cookieHeader;
				if (body != null && index == HeaderContentType)
					return "application/x-www-form-urlencoded";
				if (body != null && index == HeaderContentLength)
					return body.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}

			public override byte[] GetPreloadedEntityBody()
			{
				return body;
			}

			public override bool IsEntireEntityBodyIsPreloaded()
			{
				return true;
			}

			public override int GetTotalEntityBodyLength()
			{
				return body == null ? 0 : body.Length;
			}

			public override void SendStatus(int statusCode, string statusDescription)
			{
				Response.Status = statusCode;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				Response.Headers.Add(GetKnownResponseHeaderName(index), value);
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				Response.Headers.Add(name, value);
			}

			public override void SendResponseFromMemory(byte[] data, int length)
			{
				Output.Write(data, 0, length);
			}

			public override void EndOfRequest()
			{
				Done.Set();
			}
		}
	}
}
