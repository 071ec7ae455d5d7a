/*
 * Renders the membership list page. FrameworkInitialize nests a templated inner form inside a
 * post-back HtmlForm and adds the sign-in/out, menu, breadcrumb and MembershipList controls to it,
 * then attaches inner_RenderCallback. Render writes the DefaultHeader and DefaultFooter sections
 * around the control tree. The callback passes the four controls to the MembershipListPage section
 * of the SD_Forum__Pages layout.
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

	internal class MembershipListPage : PageBase
	{
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private MembershipList membershipListCtrl;
		private BreadcrumbControl breadcrumb;
		HtmlForm pageForm;
		TemplatedInnerForm _inner;

		/// <summary>
		/// The children are added to _inner before _inner is added to pageForm. pageForm is then
		/// added to the page, and the callback is attached last.
		/// </summary>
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
			this.membershipListCtrl = new MembershipList();
			this._inner.AddParsedSubObject(this.membershipListCtrl);
			this.pageForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// The title is fixed apart from the site name, for example "Membership List - Site". A
			// trial licence then appends the days left.
			Parameters["Title"] = string.Format("Membership List - {0}", ForumApplication.SiteName);
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// The MembershipList key must match the name used by the MembershipListPage layout
		/// section.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"MembershipList",this.membershipListCtrl);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("MembershipListPage", Parameters));
		}
	}
}
