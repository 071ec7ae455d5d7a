/*
 * Dispatches an admin export request on its "export" query value to one of six methods. Each
 * method checks a permission, then sets an attachment header and an XML content type, and then
 * passes the response output stream to the exporting type to write into. The dispatch strings are
 * compared exactly and case-sensitively, so a value such as "Roles" matches no branch and falls
 * through.
 */
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Security;
using System;
using System.IO;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	/// <summary>
	/// Streams admin data as XML downloads. Each export checks its own permission before any header
	/// is written.
	/// </summary>
	public class ExportHandler : IHttpHandler
	{
		public ExportHandler()
		{
		}
		/// <summary>
		/// An unknown or absent "export" value writes nothing and returns an empty response.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			// Initialization runs before dispatch, so it comes ahead of every permission check
			// that reads User.CurrentUser.
			Context.Init();
			string text;
			if ((text = context.Request["export"]) != null)
			{
				if (text == "bannedwords")
				{
					this.ExportBannedWords(context);
					return;
				}
				if (text == "defaultusers")
				{
					this.ExportDefaultUsers(context);
					return;
				}
				if (text == "bannedextensions")
				{
					this.ExportBannedExtensions(context);
					return;
				}
				// This is the only camel-cased key, and the exact comparison means
				// "forumpermissions" in lower case reaches no export.
				if (text == "forumPermissions")
				{
					this.ExportForumPermissions(context);
					return;
				}
				if (text == "roles")
				{
					this.ExportRoles(context);
					return;
				}
				if (text == "theme")
				{
					this.ExportForumTheme(context);
					return;
				}
			}
		}
		protected void ExportBannedExtensions(HttpContext context)
		{
			// Every export requires the current user to hold the permission with this identifier,
			// otherwise it throws before any output.
			if (!User.CurrentUser.HasPermission("91e87d2f-3467-44ca-8af7-4606dc2b5d0d"))
			{
				throw new SecurityViolationException();
			}
			context.Response.AddHeader("content-disposition", "attachment; filename=\"BannedExtensions.xml\"");
			context.Response.ContentType = "text/xml";
			// The exporter receives the live response stream, so the XML goes out as the body of
			// this download.
			BannedExtension.ExportAll(context.Response.OutputStream);
		}
		protected void ExportForumPermissions(HttpContext context)
		{
			// Each export checks a different permission identifier, so holding the permission for
			// one export does not allow any other.
			if (!User.CurrentUser.HasPermission("079b0ed7-2d07-4fd8-88b4-be93997fc1e9"))
			{
				throw new SecurityViolationException();
			}
			context.Response.AddHeader("content-disposition", "attachment; filename=\"ForumPermissions.xml\"");
			context.Response.ContentType = "text/xml";
			ForumPermission.ExportDefault(context.Response.OutputStream);
		}
		protected void ExportRoles(HttpContext context)
		{
			if (!User.CurrentUser.HasPermission("5a871fe9-dbc5-40f8-98af-405117f5c071"))
			{
				throw new SecurityViolationException();
			}
			context.Response.AddHeader("content-disposition", "attachment; filename=\"Roles.xml\"");
			context.Response.ContentType = "text/xml";
			RalbeTo.Security.Role.ExportAll(context.Response.OutputStream);
		}
		protected void ExportDefaultUsers(HttpContext context)
		{
			if (!User.CurrentUser.HasPermission("c78cd181-acab-4938-82ac-a8bd2134b7fa"))
			{
				throw new SecurityViolationException();
			}
			context.Response.AddHeader("content-disposition", "attachment; filename=\"DefaultUsers.xml\"");
			context.Response.ContentType = "text/xml";
			User.ExportDefaultUsers(context.Response.OutputStream);
		}
		protected void ExportForumTheme(HttpContext context)
		{
			if (!User.CurrentUser.HasPermission("90bd9033-4429-428f-9627-e8229004696c"))
			{
				throw new SecurityViolationException();
			}
			// A missing "id" converts to 0. A non-numeric "id" throws.
			ForumTheme forumTheme = ForumTheme.BuildTheme(Convert.ToInt32(context.Request["id"]));
			// The name is copied to a local variable, and since strings are immutable, the
			// replacements below leave forumTheme.Name unchanged.
			string name = forumTheme.Name;
			// Characters invalid in a path are replaced with '-', so a theme named "a|b" downloads
			// as "a-b.xml".
			char[] invalidPathChars = Path.InvalidPathChars;
			for (int index = 0; index < invalidPathChars.Length; index++)
			{
				char invalidChar = invalidPathChars[index];
				name = name.Replace(invalidChar, '-');
			}
			// A '"' in the theme name is among the invalid path characters already replaced with
			// '-', so it cannot close the quoted filename early.
			context.Response.AddHeader("content-disposition", string.Format("attachment; filename=\"{0}.xml\"", name));
			context.Response.ContentType = "text/xml";
			// The theme is built before any header is written, so a failing "id" lookup throws
			// before this method adds anything to the response.
			forumTheme.Export(context.Response.OutputStream);
		}
		protected void ExportBannedWords(HttpContext context)
		{
			if (!User.CurrentUser.HasPermission("59450de7-36e0-4269-8f8b-6164d29fd254"))
			{
				throw new SecurityViolationException();
			}
			context.Response.AddHeader("content-disposition", "attachment; filename=\"BannedWords.xml\"");
			context.Response.ContentType = "text/xml";
			BannedWord.ExportAll(context.Response.OutputStream);
		}
		bool System.Web.IHttpHandler.IsReusable
		{
			get
			{
				// Returning false makes ASP.NET create a new instance for each request, even
				// though the class holds no fields.
				return false;
			}
		}
	}
}
