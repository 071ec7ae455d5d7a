/*
 * Renders the forum error page. FrameworkInitialize builds a post-back HtmlForm that holds a
 * templated inner form, puts the sign-in/out, menu and breadcrumb controls inside it, and attaches
 * inner_RenderCallback to the inner form. Render wraps the output in the DefaultHeader and
 * DefaultFooter sections of the SD_Forum__Pages layout. The callback passes the three controls to
 * that layout's ErrorPage section.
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

	internal class ErrorPage : PageBase
	{
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private BreadcrumbControl breadcrumb;
		HtmlForm indexForm;
		TemplatedInnerForm _inner;

		/// <summary>
		/// The child controls go into _inner before _inner joins the form and the form joins the
		/// page. The callback is attached here, once per page instance.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			this.indexForm = new HtmlForm();
			this.indexForm.ID = "indexForm";
			this.indexForm.Method = "post";
			this._inner = new TemplatedInnerForm();
			this.signInOut = new SignInOutControl();
			this._inner.AddParsedSubObject(this.signInOut);
			this.fMenu = new ForumMenu();
			this._inner.AddParsedSubObject(this.fMenu);
			this.breadcrumb = new BreadcrumbControl();
			this._inner.AddParsedSubObject(this.breadcrumb);
			this.indexForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.indexForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// Every error gets the same title, for example "Error - Site" when SiteName is "Site".
			// The header and the footer both receive this one parameter set.
			Parameters["Title"] = string.Format("Error - {0}",ForumApplication.SiteName);
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				// Trial licences add the remaining days to the title, for example "Error - Site --
				// RalbeTo Forums Trial Version (12 Days Left)".
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// SignInOut, Menu and Breadcrumb are the keys under which the ErrorPage section
			// receives the controls, so a renamed key must match the layout.
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("ErrorPage", Parameters));
		}
	}
}
