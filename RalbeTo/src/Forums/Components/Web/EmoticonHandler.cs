/*
 * Serves one emoticon image from the resolved theme, taking the emoticon's ID from the requested
 * file name and sending its stored bytes with its own content type.
 */
using RalbeTo.Forums.Components.Theme;
using System;
using System.IO;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class EmoticonHandler : IHttpHandler
	{
		public EmoticonHandler()
		{
		}
		public void ProcessRequest(HttpContext context)
		{
			Context.Init();
			ForumContext.Init();
			ForumContext.Current.InitFromQueryString();
			this.WriteOutput(context, ForumTheme.ResolveThemeFromContext(context));
		}
		private void WriteOutput(HttpContext context, ForumTheme theme)
		{
			// The file name must be an integer ID, so "12.gif" looks up emoticon 12. A non-numeric
			// name makes Convert.ToInt32 throw FormatException.
			ThemeEmoticon themeEmoticon = theme.FindEmoticon(Convert.ToInt32(Path.GetFileNameWithoutExtension(context.Request.Path)));
			if (themeEmoticon == null)
			{
				return;
			}
			context.Response.ContentType = themeEmoticon.ContentType;
			context.Response.OutputStream.Write(themeEmoticon.Content, 0, themeEmoticon.Content.Length);
		}
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
