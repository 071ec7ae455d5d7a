/*
 * Builds and renders the sign-in page and handles sign-out. OnInit signs the user out and
 * redirects when the query or form value "so" equals "y". FrameworkInitialize nests the sign-in
 * box, forum menu, breadcrumb and login control in a TemplatedInnerForm inside a post form, and
 * hooks both the inner form's RenderCallback and the login control's LoginSucceeded event. A
 * successful login redirects to the same page key that sign-out uses. Render frames the output
 * with header and footer sections, and the callback writes the LoginPage section.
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
	///		Summary description for SignInPage.
	/// </summary>
	internal class SignInPage : PageBase
	{
		/// <summary>
		/// Child controls created in FrameworkInitialize. loginCtr is also the source of the
		/// LoginSucceeded event.
		/// </summary>
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private RalbeTo.Forums.UI.Login loginCtr;
		private BreadcrumbControl breadcrumb;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

        /// <summary>
        /// Runs before the base init, so a sign-out request never reaches the rest of the page
        /// lifecycle.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // Request's indexer searches query string, form, cookies and server variables in turn,
            // so "so=y" in either the URL or the posted form triggers sign-out.
            if (Request["so"] == "y")
            {
                RalbeTo.Context.SignOut();
                // Response.Redirect with only a URL ends the response, so base.OnInit below is
                // skipped on sign-out.
                Response.Redirect(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"]));
            }

            base.OnInit(e);
        }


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
			this.loginCtr = new RalbeTo.Forums.UI.Login();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.loginCtr);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
			// Subscribed here because loginCtr exists only after it is created above. Without it a
			// successful login would simply re-render this page.
			this.loginCtr.LoginSucceeded += new System.EventHandler(this.lctr_LoginSucceeded);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			// The title is fixed regardless of whether a login attempt failed.
			paramSet["Title"] = string.Format("Login - {0}", ForumApplication.SiteName);

            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", paramSet["Title"], Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

			// Writes the form between the header and footer sections.
			base.Render(writer);

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// The login control is passed under the key Login for the LoginPage section.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "Login", loginCtr);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("LoginPage", paramSet));
		}

        /// <summary>
        /// Sends the signed-in user to the same page key as the sign-out path in OnInit, built
        /// through ForumContext.Current.BuildUrl.
        /// </summary>
        private void lctr_LoginSucceeded(object sender, EventArgs e)
        {
            Response.Redirect(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"]));
        }
    }
}
