/*
 * Builds and renders the page that shows a single private message. FrameworkInitialize nests the
 * sign-in box, forum menu, breadcrumb, message display and private message menu in a
 * TemplatedInnerForm inside a post form. Render frames the page's output with the layout's
 * DefaultHeader and DefaultFooter sections, using a fixed title. The handler on the inner form's
 * RenderCallback writes the PrivateMessageDisplayPage section with the controls as named
 * parameters.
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
	///		Summary description for PrivateMessageViewPage.
	/// </summary>
	internal class PrivateMessageViewPage : PageBase
	{
		/// <summary>
		/// Created in FrameworkInitialize and passed to the layout in inner_RenderCallback.
		/// </summary>
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private PrivateMessageDisplay displayPM;
		private BreadcrumbControl breadcrumb;
		private PrivateMessageMenu privateMessageMenu;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		/// <summary>
		/// Children are attached to _inner before _inner joins pageForm and pageForm joins the
		/// page, keeping every control inside the posted form.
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
			this.displayPM = new RalbeTo.Forums.UI.PrivateMessageDisplay();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.displayPM);
			this.privateMessageMenu = new RalbeTo.Forums.UI.PrivateMessageMenu();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.privateMessageMenu);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Connects the inner form to inner_RenderCallback, which supplies the templated markup
			// for the message view.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			// The title does not depend on which message is shown.
			paramSet["Title"] = string.Format("View Private Message - {0}", ForumApplication.SiteName);

            // The suffix is appended by concatenation. With 3 days left the result is "View
            // Private Message - MySite -- RalbeTo Forums Trial Version (3 Days Left)".
            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = paramSet["Title"] + string.Format(" -- RalbeTo Forums Trial Version ({0} Days Left)", Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

			// Writes the form between the header and footer sections, so the output order is
			// header, body, footer.
			base.Render(writer);

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// The display control is passed under the key PrivateMessageView. Changing a key
			// changes what the PrivateMessageDisplayPage section receives.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "PrivateMessageView", displayPM);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			AddToParameters(paramSet, "PrivateMessageMenu", privateMessageMenu);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("PrivateMessageDisplayPage", paramSet));
		}
	}
}
