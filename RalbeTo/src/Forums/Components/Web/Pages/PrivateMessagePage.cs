/*
 * Builds and renders the private message folder page. FrameworkInitialize creates the control tree
 * in code: the sign-in box, forum menu, breadcrumb, message list, action message and private
 * message menu go into a TemplatedInnerForm, which goes into a post form added to the page. Render
 * writes the layout's DefaultHeader section, then the page's controls through base.Render, then
 * DefaultFooter. The title is chosen from the current private message view. The handler attached
 * to the inner form's RenderCallback writes the PrivateMessageListPage section, with the child
 * controls passed in as named parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo;
using RalbeTo.Forums;
using RalbeTo.Forums.UI;
using RalbeTo.UI;

namespace RalbeTo.Forums.Components.Web.Pages
{
	/// <summary>
	///		Summary description for PrivateMessagePage.
	/// </summary>
	internal class PrivateMessagePage : PageBase
	{
		/// <summary>
		/// Child controls are created once in FrameworkInitialize and reached again in
		/// inner_RenderCallback, so both methods must agree on these fields.
		/// </summary>
		private BreadcrumbControl breadcrumb;
		private SignInOutControl signInOut;
		private DisplayForumActionMessage displayForumActionMessageCtrl;		
		private PrivateMessageList pmList;		

		private ForumMenu fMenu;		
		private PrivateMessageMenu privateMessageMenu;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		/// <summary>
		/// Builds the tree from the inside out. Each child is added to _inner, then _inner joins
		/// pageForm, then pageForm joins the page, so every control sits inside the posted form.
		/// </summary>
		protected override void FrameworkInitialize()
		{            
			this.pageForm = new System.Web.UI.HtmlControls.HtmlForm();
			this.pageForm.ID = "pageForm";
			this.pageForm.Method = "post";
			this._inner = new RalbeTo.Forums.UI.TemplatedInnerForm();
			this.signInOut = new RalbeTo.Forums.UI.SignInOutControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.signInOut);
			this.fMenu = new RalbeTo.Forums.UI.ForumMenu();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.fMenu);
			this.breadcrumb = new RalbeTo.Forums.UI.BreadcrumbControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.breadcrumb);
			this.pmList = new RalbeTo.Forums.UI.PrivateMessageList();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.pmList);
			this.displayForumActionMessageCtrl = new RalbeTo.Forums.UI.DisplayForumActionMessage();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.displayForumActionMessageCtrl);
			this.privateMessageMenu = new RalbeTo.Forums.UI.PrivateMessageMenu();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.privateMessageMenu);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Without this subscription the inner form has no handler to produce the templated
			// body, and the PrivateMessageListPage section is never written.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// This parameter set carries the title into both the header and the footer sections
			// below.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			// Only the five listed views assign a title. Any other view leaves Title as
			// GetParameterSet returned it, and the demo suffix below is then formatted around that
			// value.
			switch (ForumContext.Current.PrivateMessageView)
			{
				case PrivateMessageView.Archived :
					paramSet["Title"] = string.Format("Archived Messages - {0}", ForumApplication.SiteName);
					break;
				case PrivateMessageView.Drafts :
					paramSet["Title"] = string.Format("Draft Messages - {0}", ForumApplication.SiteName);
					break;
				case PrivateMessageView.Flagged :
					paramSet["Title"] = string.Format("Flagged Messages - {0}", ForumApplication.SiteName);
					break;
				case PrivateMessageView.Inbox :
					paramSet["Title"] = string.Format("Inbox - {0}", ForumApplication.SiteName);
					break;
				case PrivateMessageView.Sent :
					paramSet["Title"] = string.Format("Sent Messages - {0}", ForumApplication.SiteName);
					break;
			}

            // For example, the Inbox view on site "MySite" with 5 days left becomes "Inbox -
            // MySite -- RalbeTo Forums Trial Version (5 Days Left)".
            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", paramSet["Title"], Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

			// The body falls between header and footer. Moving this call would put the form
			// outside the page frame the layout sections draw.
			base.Render(writer);

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// Each control is passed under the key name used for it here. Renaming a key changes
			// what the PrivateMessageListPage section receives under that name.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "PrivateMessages", pmList);
			AddToParameters(paramSet, "ActionMessage", displayForumActionMessageCtrl);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			AddToParameters(paramSet, "PrivateMessageMenu", privateMessageMenu);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("PrivateMessageListPage", paramSet));
		}
	}
}
