/*
 * Renders a link that turns the current user's watch on the current topic on or off. The link
 * posts back to this control with the wanted state as text. RaisePostBackEvent checks the user's
 * rights and passes that state to Topic.ToggleWatchedStatus.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Lets a user watch or stop watching the current topic (watchers are mailed on replies).
	/// Hidden for guests and outside a topic.
	/// </summary>
	internal class TopicWatched : ControlBase, IPostBackEventHandler
	{
		public TopicWatched()
		{
		}

		protected override void OnPreRender( EventArgs e )
		{
			// Setting Visible here means Render is skipped for guests and for pages without a
			// topic.
			this.Visible = !User.CurrentUser.IsGuest && ForumContext.Current.TopicID != Settings.Current.NullIntID;
			base.OnPreRender(e);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			IDictionary set = GetLayoutProvider().GetParameterSet();
			bool watched = Topic.IsWatched(ForumContext.Current.TopicID, User.CurrentUser.ID);
			set["Watched"] = watched;
			// The argument is the wanted state, "True" or "False", not a flip, so two clicks from
			// the same stale page set the same state twice.
			set["ToggleLink"] = this.Page.GetPostBackClientHyperlink(this, (!watched).ToString());
			writer.Write(GetLayout("SD_TopicWatched").ApplySection("Layout", set));
		}

		void IPostBackEventHandler.RaisePostBackEvent( string eventArgument )
		{
			// The postback is checked again on the server, since it can arrive without the link
			// having been shown.
			if (User.CurrentUser.IsGuest || !ForumContext.Current.Permissions.CanView || !ForumContext.Current.Permissions.CanRead)
				throw new SecurityViolationException();

			Topic.ToggleWatchedStatus(ForumContext.Current.TopicID, User.CurrentUser.ID, Convert.ToBoolean(eventArgument));
		}
	}
}
