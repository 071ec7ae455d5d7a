/*
 * Removes a topic from the user's watched list through a link, then redirects back to the topic.
 * The user must be signed in and able to view and read the topic's forum. The request must carry a
 * hash that matches one rebuilt from the user's stored password, the topic ID and the user ID.
 * GetValidationHash builds that token from the same message, so links and checks stay in step.
 */
using RalbeTo.Security;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class UnwatchTopicHandler : IHttpHandler
	{
		public UnwatchTopicHandler()
		{
		}
		void System.Web.IHttpHandler.ProcessRequest(HttpContext context)
		{
			Context.Init();
			ForumContext.Init();
			ForumContext.Current.InitFromQueryString();
			User user = User.LoadUser(ForumContext.Current.UserID);
			// Guests cannot have watched topics, so their requests are refused.
			if (user.IsGuest)
			{
				throw new SecurityViolationException();
			}
			Topic topic = Topic.LoadTopic(ForumContext.Current.TopicID);
			ForumPermission forPermissions = ForumPermission.GetForUser(user.ID, topic.ForumID);
			if (!forPermissions.CanView || !forPermissions.CanRead)
			{
				throw new SecurityViolationException();
			}
			string text = context.Request[ForumContext.ValidationHashQueryStringKey];
			if (text == null)
			{
				throw new SecurityViolationException();
			}
			// The message is rebuilt from the stored password, so a link built before a password
			// change no longer matches the hash.
			string inputString = UnwatchTopicHandler.ComputeVerificationHashMessage(user.Password, ForumContext.Current.TopicID, ForumContext.Current.UserID);
			if (!User.IsPasswordHashValid(inputString, text))
			{
				throw new SecurityViolationException();
			}
			// If the unwatch flag is not set, the user is redirected to the topic without any
			// change.
			if (ForumContext.Current.Unwatch)
			{
				Topic.ToggleWatchedStatus(ForumContext.Current.TopicID, ForumContext.Current.UserID, false);
			}
			// The target page is looked up by its key; passing true ends the response after the
			// redirect.
			context.Response.Redirect(string.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, ForumContext.Current.TopicID), true);
		}
		private static string ComputeVerificationHashMessage(string password, int topicID, int userID)
		{
			return string.Format("UnwatchTopic -- user:{0}, topic{1}, password{2}", userID, topicID, password);
		}
		/// <summary>
		/// Produces the token this handler expects under the validation-hash query key; it must use
		/// the same message format that the check rebuilds.
		/// </summary>
		public static string GetValidationHash(User user, int topicID)
		{
			return User.GetPasswordHash(UnwatchTopicHandler.ComputeVerificationHashMessage(user.Password, topicID, user.ID));
		}
		bool System.Web.IHttpHandler.IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
