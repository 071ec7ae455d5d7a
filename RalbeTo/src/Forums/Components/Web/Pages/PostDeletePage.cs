/*
 * Renders the page that deletes a post. FrameworkInitialize nests a templated inner form inside a
 * post-back HtmlForm and fills it with the sign-in/out, menu, breadcrumb and DeletePost controls,
 * then attaches inner_RenderCallback. Render writes the DefaultHeader and DefaultFooter sections
 * around the control tree. The callback passes the controls to the SD_Forum__Pages layout.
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

	internal class PostDeletePage : PageBase
	{
		private SignInOutControl signInOut;
		private BreadcrumbControl breadcrumb;
		private ForumMenu fMenu;
		private DeletePost deletePostCtrl;
		HtmlForm pageForm;
		TemplatedInnerForm _inner;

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
			this.deletePostCtrl = new DeletePost();
			this._inner.AddParsedSubObject(this.deletePostCtrl);
			this.pageForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// The title does not depend on which post is being deleted, e.g. "Delete Post - Site",
			// with the trial suffix added only for demo licences.
			Parameters["Title"] = string.Format("Delete Post - {0}",ForumApplication.SiteName);
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// The section name is DeletePostPage, not the class name, and the DeletePost key carries
		/// the delete control into it.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"DeletePost",this.deletePostCtrl);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DeletePostPage", Parameters));
		}
	}
}
