/*
 * Renders the page for composing a private message. FrameworkInitialize nests a templated inner
 * form inside a post-back HtmlForm and adds the sign-in/out, menu, breadcrumb,
 * PrivateMessageEditor and PrivateMessageMenu controls, then attaches inner_RenderCallback. Render
 * writes the DefaultHeader section, the control tree, and DefaultFooter from the SD_Forum__Pages
 * layout. The callback passes the five controls to the PrivateMessageEditorPage section.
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

	internal class PrivateMessageEditPage : PageBase
	{
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private PrivateMessageEditor pmEditor;
		private BreadcrumbControl breadcrumb;
		private PrivateMessageMenu privateMessageMenu;
		HtmlForm pageForm;
		TemplatedInnerForm _inner;

		/// <summary>
		/// The controls are added to _inner in a fixed sequence, and only then is _inner put into
		/// pageForm and pageForm into the page. The callback is attached after that.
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
			this.pmEditor = new PrivateMessageEditor();
			this._inner.AddParsedSubObject(this.pmEditor);
			this.privateMessageMenu = new PrivateMessageMenu();
			this._inner.AddParsedSubObject(this.privateMessageMenu);
			this.pageForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// The title is always "Compose New Private Message - Site" for a site named "Site",
			// whatever the editor is doing. A demo licence then appends the days left.
			Parameters["Title"] = string.Format("Compose New Private Message - {0}", ForumApplication.SiteName);
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// This page alone also passes the private-message menu, under the PrivateMessageMenu key.
		/// The section name is PrivateMessageEditorPage, which differs from the class name.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"PrivateMessageEditor",this.pmEditor);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			this.AddToParameters(Parameters,"PrivateMessageMenu",this.privateMessageMenu);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("PrivateMessageEditorPage", Parameters));
		}
	}
}
