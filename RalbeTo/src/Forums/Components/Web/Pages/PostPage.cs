/*
 * Renders post listings: one topic, the posts of one user, the posts from one IP, the moderation
 * queue, or every post. FrameworkInitialize nests a templated inner form inside a post-back
 * HtmlForm and adds the sign-in/out, menu, breadcrumb, poll, topic-watched, action-message and
 * post-view controls. It then attaches inner_RenderCallback. Render picks a title from the forum
 * context and writes the DefaultHeader and DefaultFooter sections around the control tree. The
 * callback passes all seven controls to the PostListPage section of the SD_Forum__Pages layout.
 */
namespace RalbeTo.Forums.Components.Web.Pages {
	using System;
	using System.Xml.Xsl;
	using System.Drawing.Imaging;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using RalbeTo.Forums.UI;
	using RalbeTo.UI;
	using System.Collections;

	internal class PostPage : PageBase
	{
		private SignInOutControl signInOut;
		private BreadcrumbControl breadcrumb;
		private ForumMenu fMenu;
		private PollView viewPoll;
		private RalbeTo.Forums.UI.TopicWatched topicWatchedCtrl;
		private DisplayForumActionMessage displayForumActionMessageCtrl;
		private PostView postViewCtrl;
		HtmlForm pageForm;
		TemplatedInnerForm _inner;

		protected override void FrameworkInitialize()
		{
			this.pageForm = new HtmlForm();
			this.pageForm.ID = "pageForm";
			this.pageForm.Method = "post";
			this._inner = new TemplatedInnerForm();
			this.signInOut = new SignInOutControl();
			this._inner.AddParsedSubObject(this.signInOut);
			this.fMenu = new ForumMenu();
			this._inner.AddParsedSubObject(this.fMenu);
			this.breadcrumb = new BreadcrumbControl();
			this._inner.AddParsedSubObject(this.breadcrumb);
			this.viewPoll = new PollView();
			this._inner.AddParsedSubObject(this.viewPoll);
			this.topicWatchedCtrl = new RalbeTo.Forums.UI.TopicWatched();
			this._inner.AddParsedSubObject(this.topicWatchedCtrl);
			this.displayForumActionMessageCtrl = new DisplayForumActionMessage();
			this._inner.AddParsedSubObject(this.displayForumActionMessageCtrl);
			this.postViewCtrl = new PostView();
			this._inner.AddParsedSubObject(this.postViewCtrl);
			this.pageForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// The cases are tested in order and the first match wins: topic, user, IP, moderation
			// queue, then all posts. A request with both a topic and a user gets the topic title.
			if (ForumContext.Current.TopicID != Settings.Current.NullIntID) {
				// The subject is shown only when both CanView and CanRead are true. If either is
				// false, the title reads Restricted Topic.
				if (ForumContext.Current.Permissions.CanView && ForumContext.Current.Permissions.CanRead) {
					Parameters["Title"] = string.Format("{0} - {1}", System.Web.HttpUtility.HtmlEncode(ForumContext.Current.CurrentTopic.Subject), ForumApplication.SiteName);
				} else {
					// The format refers only to {1}, so the subject passed as {0} does not appear:
					// the title is "Restricted Topic - Site".
					Parameters["Title"] = string.Format("Restricted Topic - {1}", ForumContext.Current.CurrentTopic.Subject, ForumApplication.SiteName);
				}
			} else if (ForumContext.Current.UserID != Settings.Current.NullIntID) {
				// The user is loaded by ID here only to read the username, which is HTML-encoded
				// for the title, e.g. "Posts by name - Site".
				RalbeTo.Security.User.ReadOnlyUser u = new RalbeTo.Security.User.ReadOnlyUser(ForumContext.Current.UserID);
				Parameters["Title"] = string.Format("Posts by {0} - {1}",System.Web.HttpUtility.HtmlEncode(u.Username),ForumApplication.SiteName);
			} else if (ForumContext.Current.IP != null) {
				Parameters["Title"] = string.Format("Posts from IP ({0}) - {1}",System.Web.HttpUtility.HtmlEncode(ForumContext.Current.IP),ForumApplication.SiteName);
			} else if (ForumContext.Current.AwaitingModeration) {
				Parameters["Title"] = string.Format("Posts Awaiting Moderation - {0}", ForumApplication.SiteName);
			} else {
				Parameters["Title"] = string.Format("All Posts - {0}", ForumApplication.SiteName);
			}

			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);

			}

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// Every control is passed under its own key, including PollView and TopicWatched. The
		/// section named PostListPage decides where each one appears.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			this.AddToParameters(Parameters,"PollView",this.viewPoll);
			this.AddToParameters(Parameters,"TopicWatched",this.topicWatchedCtrl);
			this.AddToParameters(Parameters,"ActionMessage",this.displayForumActionMessageCtrl);
			this.AddToParameters(Parameters,"Posts",this.postViewCtrl);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("PostListPage", Parameters));
		}
	}
}
