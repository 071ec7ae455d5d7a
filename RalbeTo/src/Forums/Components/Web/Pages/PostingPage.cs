/*
 * Renders the posting page used for a new topic, a reply or an edit. FrameworkInitialize nests a
 * templated inner form inside a post-back HtmlForm and adds the sign-in/out, menu, breadcrumb and
 * PostEditor controls, then attaches inner_RenderCallback. Render picks the title from MessageID,
 * ForumID and Editing in the forum context, then writes the DefaultHeader and DefaultFooter
 * sections around the control tree. The callback fills the PostingPage section of the
 * SD_Forum__Pages layout.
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

	internal class PostingPage : PageBase
	{
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private PostEditor postEdit;
		private BreadcrumbControl breadcrumb;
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
			this.postEdit = new PostEditor();
			this._inner.AddParsedSubObject(this.postEdit);
			this.pageForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// A MessageID with Editing false means a reply. A MessageID with Editing true means an
			// edit. A ForumID with no MessageID and Editing false means a new topic.
			if (ForumContext.Current.MessageID != Settings.Current.NullIntID && !ForumContext.Current.Editing) {
				Parameters["Title"] = string.Format("Post new reply - {0}",ForumApplication.SiteName);
			} else if (ForumContext.Current.MessageID != Settings.Current.NullIntID && ForumContext.Current.Editing) {
				Parameters["Title"] = string.Format("Editing post - {0}", ForumApplication.SiteName);
			} else if (ForumContext.Current.ForumID != Settings.Current.NullIntID && !ForumContext.Current.Editing) {
				Parameters["Title"] = string.Format("Post new topic  - {0}",ForumApplication.SiteName);
			}

			// If Title is null at this point, string.Format renders it as empty, and the title
			// becomes " -- RalbeTo Forums Trial Version (N Days Left)".
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		/// <summary>
		/// The PostEditor key carries the editor control into the PostingPage section.
		/// </summary>
		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"PostEditor",this.postEdit);
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("PostingPage", Parameters));
		}
	}
}
