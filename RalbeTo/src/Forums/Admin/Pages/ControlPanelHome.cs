/*
 * Builds the control panel's start page in code. A post form holds a link to the page that
 * ForumApplication.Current.Pages returns for a fixed key, a forum metrics viewer, an online users
 * viewer, and a link to Globals.GetUpdateURL(). Both links open in a new window. The form is
 * placed inside the base page's Template, and Template becomes the page's child.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using RalbeTo.Forums;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.UI;
using RalbeTo;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\index.aspx")]
		internal class ControlPanelHome : AdminPageBase
		{
			HtmlForm pageForm;
			private ForumMetricsViewer metrics;
			private OnlineUsersViewer onlineUsers;
	
			/// <summary>
			/// ASP.NET calls FrameworkInitialize before Init, so this tree exists before view state
			/// and post data are applied. The IDs set here must stay the same on every request for
			/// that mapping to work.
			/// </summary>
			override protected void FrameworkInitialize() 
			{
				pageForm = new HtmlForm();
				pageForm.ID = "pageForm";
				pageForm.Method = "post";
				
				((IParserAccessor)pageForm).AddParsedSubObject(new LiteralControl(string.Format("<div id=\"ForumIndexBar\" style=\"margin:20px;\"><a href=\"{0}\" target=\"_blank\" title=\"Navigate to the Forum Index \" style=\"color:blue;\">View Forums</a></div>", ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"]))); 
				
				metrics = new ForumMetricsViewer();
				((IParserAccessor)pageForm).AddParsedSubObject(metrics);
				((IParserAccessor)pageForm).AddParsedSubObject(new LiteralControl("<br/>"));
				
				onlineUsers = new OnlineUsersViewer();
				((IParserAccessor)pageForm).AddParsedSubObject(onlineUsers);
				((IParserAccessor)pageForm).AddParsedSubObject(new LiteralControl(string.Format("<div id=\"UpdateBar\" align=\"center\" style=\"margin:20px;\"><a href=\"{0}\" target=\"_blank\" title=\"Check for updates\" style=\"color:blue;\">Check for updates</a></div>", Globals.GetUpdateURL()))); 

				((IParserAccessor)Template).AddParsedSubObject(pageForm); 
				this.AddParsedSubObject(Template);
			}

			internal override ActionDescription Description
			{
				get{return new ActionDescription("Control Panel","Manage RalbeTo Forums");}
			}
		}
		
}
