/*
 * Renders the forum index, or the view of a single category. FrameworkInitialize nests a templated
 * inner form inside a post-back HtmlForm and fills it with the sign-in/out, menu, breadcrumb,
 * forum list and online-users controls. Render writes the DefaultHeader section, the control tree
 * and then DefaultFooter. inner_RenderCallback hands the controls to the HomePage section of the
 * SD_Forum__Pages layout. Whether a category is selected changes both the page title and the set
 * of controls that are passed.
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

	internal class HomePage : PageBase
	{
		private SignInOutControl signInOut;
		private ForumList forums;
		private ForumMenu fMenu;
		private OnlineUsers onlineUsers;
		private BreadcrumbControl breadcrumb;
		HtmlForm indexForm;
		TemplatedInnerForm _inner;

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
			this.forums = new ForumList();
			this._inner.AddParsedSubObject(this.forums);
			this.onlineUsers = new OnlineUsers();
			this._inner.AddParsedSubObject(this.onlineUsers);
			this.indexForm.Controls.Add(this._inner);
			this.AddParsedSubObject(this.indexForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{

			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			// A CategoryID equal to NullIntID means no category is selected. With a category the
			// name is HTML-encoded: category "News" on site "Site" gives "News - Site". Without a
			// category the title is only the site name.
			if (ForumContext.Current.CategoryID != Settings.Current.NullIntID) {
				Parameters["Title"] = string.Format("{0} - {1}", System.Web.HttpUtility.HtmlEncode(ForumContext.Current.CurrentCategory.Name), ForumApplication.SiteName);
			} else {
				Parameters["Title"] = ForumApplication.SiteName;
			}
			// A trial licence appends the days left to the title, e.g. "Site -- RalbeTo Forums
			// Trial Version (12 Days Left)".
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo) {
				Parameters["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", Parameters["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", Parameters));
			base.Render(writer);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", Parameters));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary Parameters = base.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(Parameters,"SignInOut",this.signInOut);
			this.AddToParameters(Parameters,"CategoryForumList",this.forums);
			// This method passes the online-users control only on the top-level index. It is not
			// passed when a category is selected.
			if (ForumContext.Current.CategoryID == Settings.Current.NullIntID) {
				this.AddToParameters(Parameters,"OnlineUsers",this.onlineUsers);
			}
			this.AddToParameters(Parameters,"Menu",this.fMenu);
			this.AddToParameters(Parameters,"Breadcrumb",this.breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("HomePage", Parameters));
		}
	}
}
