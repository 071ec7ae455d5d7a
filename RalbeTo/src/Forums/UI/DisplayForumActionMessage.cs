using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo.UI;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Shows the one-shot notice of the action named in the forum context (the fa query value),
	/// e.g. "pms" after a private message was sent. Hidden when there is none.
	/// </summary>
	internal class DisplayForumActionMessage : ControlBase
	{
		public DisplayForumActionMessage()
		{
		}

		/// <summary>
		/// The text of an action; null for an unknown one.
		/// </summary>
		private string GetMessage( string action )
		{
			switch (action) {
			case "pms":
				return "Your private message was sent.";
			}
			return null;
		}

		protected override void OnPreRender( EventArgs e )
		{
			this.Visible = GetMessage(ForumContext.Current.ForumAction) != null;
			base.OnPreRender(e);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			IDictionary set = GetLayoutProvider().GetParameterSet();
			set["Message"] = GetMessage(ForumContext.Current.ForumAction);
			writer.Write(GetLayout("SD_DisplayForumActionMessage").ApplySection("Layout", set));
		}
	}
}
