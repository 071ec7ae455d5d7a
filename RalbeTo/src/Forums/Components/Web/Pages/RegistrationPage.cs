/*
 * Builds and renders the new-user registration page. FrameworkInitialize nests the sign-in box,
 * forum menu, breadcrumb and sign-up control in a TemplatedInnerForm inside a post form with the
 * ID "ipInfoform". Render writes the layout's header section with a fixed title, then the page's
 * controls, then the footer section. The handler on the inner form's RenderCallback writes the
 * RegistrationPage section with the controls as named parameters.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using RalbeTo;
using RalbeTo.Forums;
using RalbeTo.Forums.UI;
using RalbeTo.UI;

namespace RalbeTo.Forums.Components.Web.Pages
{
	/// <summary>
	///		Summary description for RegistrationPage.
	/// </summary>
	internal class RegistrationPage : PageBase
	{
		/// <summary>
		/// Created in FrameworkInitialize and passed to the layout in inner_RenderCallback.
		/// </summary>
		private SignInOutControl signInOut;
		private UserSignUp userSignUpCtrl;
		private ForumMenu fMenu;
		private BreadcrumbControl breadcrumb;		
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		/// <summary>
		/// The tree is assembled inside out, so the sign-up control posts back through pageForm.
		/// </summary>
		protected override void FrameworkInitialize()
		{            
			this.pageForm = new System.Web.UI.HtmlControls.HtmlForm();
			this.pageForm.ID = "ipInfoform";
			this.pageForm.Method = "post";
			this._inner = new RalbeTo.Forums.UI.TemplatedInnerForm();
			this.signInOut = new RalbeTo.Forums.UI.SignInOutControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.signInOut);
			this.fMenu = new RalbeTo.Forums.UI.ForumMenu();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.fMenu);
			this.breadcrumb = new RalbeTo.Forums.UI.BreadcrumbControl();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.breadcrumb);
			this.userSignUpCtrl = new RalbeTo.Forums.UI.UserSignUp();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.userSignUpCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Links the inner form to inner_RenderCallback, which produces the registration
			// markup.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

        protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			paramSet["Title"] = string.Format("Registration - {0}", ForumApplication.SiteName);

            // On a demo key with 10 days left, the title becomes "Registration - MySite -- RalbeTo
            // Forums Trial Version (10 Days Left)".
            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = paramSet["Title"] + string.Format(" -- RalbeTo Forums Trial Version ({0} Days Left)", Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

            
			// Emits the form, and through the inner form's callback the registration section,
			// between header and footer.
			base.Render(writer);


			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// The sign-up control is passed under the key UserSignUp, next to the shared sign-in,
			// menu and breadcrumb keys.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "UserSignUp", userSignUpCtrl);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("RegistrationPage", paramSet));
		}
	}
}
