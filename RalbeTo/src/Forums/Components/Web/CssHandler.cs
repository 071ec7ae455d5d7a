/*
 * Serves a theme stylesheet chosen by the request's file name, after initialising the contexts and
 * resolving the theme for this request.
 */
using RalbeTo.Forums.Components.Theme;
using System.IO;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class CssHandler : IHttpHandler
	{
		public CssHandler()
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
			// A path ending in "main.css" looks up the sheet "main"; if no sheet has that name,
			// nothing is written.
			CssSheet cssSheet = theme.GetCssSheet(Path.GetFileNameWithoutExtension(context.Request.Path));
			if (cssSheet == null)
			{
				return;
			}
			context.Response.ContentType = "text/css";
			// The sheet is filled with the theme's parameter values before it is written.
			context.Response.Write(cssSheet.Apply(cssSheet.GetParameterSet(theme)));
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
