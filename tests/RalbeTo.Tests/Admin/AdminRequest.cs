using System;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;

namespace RalbeTo.Tests.Admin
{
	/// <summary>
	/// Runs a control panel page in the test's own application domain: a GET, or a POST of the fields of the
	/// page's last form with some changed, signed in as a user (the forms identity Context.SignIn gives), with
	/// the request context ForumModule would start. The page's body is read from its rendering.
	/// </summary>
	internal class AdminRequest : SimpleWorkerRequest
	{
		public readonly MemoryStream Output = new MemoryStream();
		public readonly NameValueCollection Headers = new NameValueCollection();
		private readonly string page, method;
		private readonly byte[] body;
		private string contentType = "application/x-www-form-urlencoded";

		private AdminRequest(string page, string query, string method, byte[] body) : base(page, query, TextWriter.Null)
		{
			this.page = page;
			this.method = method;
			this.body = body;
		}

		public override string GetUriPath() { return "/" + page; }
		public override string GetFilePath() { return "/" + page; }
		public override string GetPathInfo() { return String.Empty; }
		public override string GetHttpVerbName() { return method; }
		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override int GetTotalEntityBodyLength() { return body == null ? 0 : body.Length; }

		public override string GetKnownRequestHeader(int index)
		{
			if (body != null && index == HeaderContentType)
				return contentType;
			if (body != null && index == HeaderContentLength)
				return body.Length.ToString();
			return base.GetKnownRequestHeader(index);
		}

		public override void SendKnownResponseHeader(int index, string value) { Headers.Add(GetKnownResponseHeaderName(index), value); }
		public override void SendUnknownResponseHeader(string name, string value) { Headers.Add(name, value); }
		public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

		/// <summary>The page's output.</summary>
		public string Body { get { return Encoding.UTF8.GetString(Output.ToArray()); } }

		/// <summary>Where the page redirected to, or null.</summary>
		public string Location { get { return Headers["Location"]; } }

		/// <summary>
		/// Runs <paramref name="handler"/> for "page?query" as the user <paramref name="userID"/> (none when null);
		/// with <paramref name="form"/> the request is a POST of those fields.
		/// </summary>
		public static AdminRequest Run(IHttpHandler handler, string page, string query, int? userID, NameValueCollection form)
		{
			return Run(handler, page, query, userID, form, null, null);
		}

		/// <summary>
		/// As <see cref="Run(IHttpHandler, string, string, int?, NameValueCollection)"/>, posting the form as
		/// multipart/form-data with <paramref name="file"/> uploaded in the file field <paramref name="fileField"/>.
		/// </summary>
		public static AdminRequest Run(IHttpHandler handler, string page, string query, int? userID, NameValueCollection form, string fileField, byte[] file)
		{
			if (AppDomain.CurrentDomain.GetData(".appVPath") == null)
			{
				AppDomain.CurrentDomain.SetData(".appVPath", "/");
				AppDomain.CurrentDomain.SetData(".appPath", Path.GetTempPath());
			}
			byte[] body = null;
			if (form != null)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string name in form.AllKeys)
					sb.Append(sb.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(form[name]));
				body = Encoding.UTF8.GetBytes(sb.ToString());
			}
			// as the web.config template sets it (requestValidationMode 2.0, validateRequest false): theme
			// layouts, style sheets and BB codes are posted as HTML
			((System.Web.Configuration.PagesSection)System.Web.Configuration.WebConfigurationManager.GetWebApplicationSection("system.web/pages")).ValidateRequest = false;
			typeof(HttpRequest).GetField("validateRequestNewMode", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
			string boundary = "----admin" + Guid.NewGuid().ToString("N");
			if (fileField != null)
			{
				MemoryStream multipart = new MemoryStream();
				foreach (string name in form.AllKeys)
					Write(multipart, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + form[name] + "\r\n");
				Write(multipart, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"upload.xml\"\r\nContent-Type: text/xml\r\n\r\n");
				multipart.Write(file, 0, file.Length);
				Write(multipart, "\r\n--" + boundary + "--\r\n");
				body = multipart.ToArray();
			}
			AdminRequest request = new AdminRequest(page, query, form == null ? "GET" : "POST", body);
			if (fileField != null)
				request.contentType = "multipart/form-data; boundary=" + boundary;
			HttpContext context = new HttpContext(request);
			if (userID.HasValue)
				context.User = new GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket(userID.Value.ToString(), false, 30)), new string[0]);
			HttpContext.Current = context;
			try
			{
				RalbeTo.Context.Init();
				handler.ProcessRequest(context);
				context.Response.Flush();
			}
			finally
			{
				HttpContext.Current = null;
			}
			return request;
		}

		private static void Write(Stream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// The fields a browser would post from the page's form: inputs other than buttons and files, ticked boxes,
		/// chosen options, text areas; <paramref name="changes"/> are pairs of name and value (null removes it).
		/// </summary>
		public NameValueCollection Form(params string[] changes)
		{
			string html = Body;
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
				Match chosen = null;
				foreach (Match option in Regex.Matches(select.Groups[2].Value, @"<option\s[^>]*>", RegexOptions.IgnoreCase))
					if (chosen == null || Attribute(option.Value, "selected") != null && Attribute(chosen.Value, "selected") == null)
						chosen = option;
				if (chosen != null)
					fields[Attribute("<" + select.Groups[1].Value, "name")] = Attribute(chosen.Value, "value");
			}
			foreach (Match area in Regex.Matches(html, @"<textarea\s([^>]*)>(.*?)</textarea>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
				fields[Attribute("<" + area.Groups[1].Value, "name")] = HttpUtility.HtmlDecode(area.Groups[2].Value).TrimStart('\r', '\n');
			for (int i = 0; i < changes.Length; i += 2)
			{
				fields.Remove(changes[i]);
				if (changes[i + 1] != null)
					fields[changes[i]] = changes[i + 1];
			}
			return fields;
		}

		/// <summary>The name of the submit button showing <paramref name="text"/>, to post it as clicked.</summary>
		public string Button(string text)
		{
			foreach (Match input in Regex.Matches(Body, @"<input\s[^>]*>", RegexOptions.IgnoreCase))
				if (Attribute(input.Value, "type") == "submit" && Attribute(input.Value, "value") == text)
					return Attribute(input.Value, "name");
			throw new InvalidOperationException("no button " + text);
		}

		/// <summary>The names of the text boxes, in page order.</summary>
		public string[] TextBoxes()
		{
			MatchCollection matches = Regex.Matches(Body, @"<input type=""text"" name=""([^""]*)""");
			string[] names = new string[matches.Count];
			for (int i = 0; i < names.Length; i++)
				names[i] = matches[i].Groups[1].Value;
			return names;
		}

		/// <summary>The name of the last file field (an inline list's new row has the last one).</summary>
		public string File()
		{
			MatchCollection files = Regex.Matches(Body, @"<input[^>]*type=""file""[^>]*>");
			return Attribute(files[files.Count - 1].Value, "name");
		}

		/// <summary>The control of the first postback link (LinkButton) whose control name ends with <paramref name="suffix"/>.</summary>
		public string LinkTarget(string suffix)
		{
			Match m = Regex.Match(HttpUtility.HtmlDecode(Body), @"__doPostBack\('([^']*" + Regex.Escape(suffix) + @")',''\)");
			if (!m.Success)
				throw new InvalidOperationException("no link " + suffix);
			return m.Groups[1].Value;
		}

		/// <summary>The name of the insert image button of an inline edited list.</summary>
		public string Insert()
		{
			Match m = Regex.Match(Body, @"<input type=""image"" name=""([^""]*)""[^>]*alt=""Insert""");
			if (!m.Success)
				throw new InvalidOperationException("no insert button");
			return m.Groups[1].Value;
		}

		/// <summary>The control and argument of the first postback link whose argument starts with <paramref name="prefix"/>.</summary>
		public string[] PostBackLink(string prefix)
		{
			Match m = Regex.Match(HttpUtility.HtmlDecode(Body), @"__doPostBack\('([^']*)','(" + Regex.Escape(prefix) + @"[^']*)'\)");
			if (!m.Success)
				throw new InvalidOperationException("no link " + prefix);
			return new string[] { m.Groups[1].Value, m.Groups[2].Value };
		}

		/// <summary>The name of the first input, select or text area whose name ends with <paramref name="suffix"/>.</summary>
		public string Named(string suffix)
		{
			Match m = Regex.Match(Body, @"name=""([^""]*" + Regex.Escape(suffix) + @")""");
			if (!m.Success)
				throw new InvalidOperationException("no field " + suffix);
			return m.Groups[1].Value;
		}

		/// <summary>The name of the check box of value <paramref name="value"/>.</summary>
		public string CheckBox(string value)
		{
			Match m = Regex.Match(Body, @"type=""checkbox"" name=""([^""]*)""[^>]* value=""" + Regex.Escape(value) + @"""");
			if (!m.Success)
				throw new InvalidOperationException("no check box " + value);
			return m.Groups[1].Value;
		}

		/// <summary>The name of the first field in the form row labelled <paramref name="label"/>.</summary>
		public string Field(string label)
		{
			Match m = Regex.Match(Body, @">" + Regex.Escape(label) + @"(&nbsp;)?(<span[^>]*>[^<]*</span>)?</td><td class=""control"">.*?name=""([^""]+)""", RegexOptions.Singleline);
			if (!m.Success)
				throw new InvalidOperationException("no field " + label);
			return m.Groups[3].Value;
		}

		private static string Attribute(string tag, string name)
		{
			Match m = Regex.Match(tag, @"\s" + name + @"(\s*=\s*(""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+)))?", RegexOptions.IgnoreCase);
			return m.Success ? HttpUtility.HtmlDecode(m.Groups["v"].Value) : null;
		}
	}
}
