/*
 * Builds and renders the post search page. FrameworkInitialize nests the sign-in box, forum menu,
 * breadcrumb and search control in a TemplatedInnerForm inside a post form. Render puts the
 * current search keywords, when there are any, into the title and writes the header section, the
 * page's controls and the footer section. The handler on the inner form's RenderCallback writes
 * the SearchPage section with the controls as named parameters.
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
	///		Summary description for SearchPage.
	/// </summary>
	internal class SearchPage : PageBase
	{
		/// <summary>
		/// Child controls created in FrameworkInitialize and handed to the layout by
		/// inner_RenderCallback.
		/// </summary>
		private SignInOutControl signInOut;
		private ForumMenu fMenu;
		private SearchPosts searchPostsCtrl;
		private BreadcrumbControl breadcrumb;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		/// <summary>
		/// Each child joins _inner before _inner joins the form, so the search control posts
		/// through pageForm.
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
			this.searchPostsCtrl = new RalbeTo.Forums.UI.SearchPosts();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.searchPostsCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Without this handler the SearchPage section would never be written inside the form.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			// Only a null keyword value gives the plain title. Any other value is quoted in it.
			if (ForumContext.Current.Keywords == null)
			{
				paramSet["Title"] = string.Format("Search {0}", ForumApplication.SiteName);
			}
			else
			{
				// Keywords come from the request context and are HTML-encoded before going into
				// header markup. Searching for tag <b> yields Search "tag &lt;b&gt;" - MySite.
				paramSet["Title"] = string.Format("Search \"{0}\" - {1}", HttpUtility.HtmlEncode(ForumContext.Current.Keywords), ForumApplication.SiteName);
			}

            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                // Wraps whichever title was chosen above, so both branches get the same trial
                // suffix.
                paramSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", paramSet["Title"], Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

            
			// Writes the form between header and footer, keeping the results inside the page
			// frame.
			base.Render(writer);


			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "SearchPosts", searchPostsCtrl);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("SearchPage", paramSet));
		}
	}
}
