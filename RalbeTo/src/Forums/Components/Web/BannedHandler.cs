/*
 * Answers each request with a plain-text notice that the caller's IP is banned from the site; it
 * keeps no state, so IsReusable returns true.
 */
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class BannedHandler : IHttpHandler
	{
		public BannedHandler()
		{
		}
		void System.Web.IHttpHandler.ProcessRequest(HttpContext context)
		{
			context.Response.Write(string.Format("You have been banned from {0} because of your ip.", ForumApplication.SiteName));
		}
		bool System.Web.IHttpHandler.IsReusable
		{
			get
			{
				return true;
			}
		}
	}
}
