/*
 * Renders the information page for one IP address. FrameworkInitialize builds a post-back HtmlForm
 * that holds a templated inner form, containing the sign-in/out, menu, breadcrumb and IPInfo
 * controls, and attaches inner_RenderCallback. OnLoad refuses the request when the forum context
 * carries no IP. Render writes the DefaultHeader section, then the controls, then DefaultFooter.
 * The callback fills the IPInfoPage section of the SD_Forum__Pages layout.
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

	internal class IPInfoPage : PageBase
	{
		private SignInOutControl signInOut;
		private RalbeTo.Forums.UI.IPInfo ipInfoCtrl;
		private ForumMenu fMenu;
		private BreadcrumbControl breadcrumb;
		HtmlForm ipInfoform;
		TemplatedInnerForm _inner;

		protected override void FrameworkInitialize()
		{
			this.ipInfoform = new HtmlForm();
			this.ipInfoform.ID = "ipInfoform";
			this.ipInfoform.Method = "post";
			this._inner = new TemplatedInnerForm();
			this.signInOut = new SignInOutControl();
			this._inner.AddParsedSubObject(this.signInOut);
			this.fMenu = new ForumMenu();
			this._inner.AddParsedSubObject(this.fMenu);
			this.breadcrumb = new BreadcrumbControl();
			this._inner.AddParsedSubObject(this.breadcrumb);
			this.ipInfoCtrl = new RalbeTo.Forums.UI.IPInfo();
			this._inner.AddParsedSubObject(this.ipInfoCtrl);
			this.ipInfoform.Controls.Add(this._inner);
			this.AddParsedSubObject(this.ipInfoform);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		/// <summary>
		/// The check runs before base.OnLoad, so a request without an IP stops with
		/// SecurityViolationException before the base load work runs.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			if(ForumContext.Current.IP == null) { throw new SecurityViolationException(); }
			base.OnLoad (e);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// The IP is HTML-encoded before it goes into the title. The format has two spaces
			// before the dash, giving "IP Information (…)  - Site".
			Parameters["Title"] = string.Format("IP Information ({0})  - {1}", System.Web.HttpUtility.HtmlEncode(ForumContext.Current.IP),ForumApplication.SiteName);
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// The IPInfo key carries the IP detail control into the IPInfoPage section, alongside the
		/// shared sign-in/out, menu and breadcrumb controls.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"IPInfo",this.ipInfoCtrl);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("IPInfoPage", Parameters));
		}
	}
}
