/*
 * Hands each request it is mapped to over to the application's page-handler lookup; ReleaseHandler
 * does nothing with the returned handler.
 */
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class ForumPageFactory : IHttpHandlerFactory
	{
		public ForumPageFactory()
		{
		}
		public void ReleaseHandler(IHttpHandler handler)
		{
		}
		public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
		{
			return ForumApplication.Current.GetPageHandler(context);
		}
	}
}
