/*
 * Builds the account-settings page: a post form wraps a templated inner form holding the sign-in,
 * menu, breadcrumb and UserEditSettings controls. Render writes an "Edit Account Settings" title,
 * with a days-left suffix on a demo licence, inside the layout's DefaultHeader and DefaultFooter.
 * The inner form's render callback passes the controls to the UserAccountSettingsEdit section by
 * name.
 */
using RalbeTo.Forums.UI;
using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo.Forums;
using System;
namespace RalbeTo.Forums.Components.Web.Pages
{
	internal class UserEditSettingsPage : PageBase
	{
		private SignInOutControl signInOut;
		private BreadcrumbControl breadcrumb;
		private ForumMenu fMenu;
		private UserEditSettings userEditSettingsControl;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private TemplatedInnerForm _inner;
		/// <summary>
		/// Building the controls during framework initialisation puts them in the tree before the
		/// lifecycle runs. The callback is attached once the tree is complete.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			this.pageForm = new System.Web.UI.HtmlControls.HtmlForm();
			this.pageForm.ID = "pageForm";
			this.pageForm.Method = "post";
			this._inner = new TemplatedInnerForm();
			this.signInOut = new SignInOutControl();
			this._inner.AddParsedSubObject(this.signInOut);
			this.fMenu = new ForumMenu();
			this._inner.AddParsedSubObject(this.fMenu);
			this.breadcrumb = new BreadcrumbControl();
			this._inner.AddParsedSubObject(this.breadcrumb);
			this.userEditSettingsControl = new UserEditSettings();
			this._inner.AddParsedSubObject(this.userEditSettingsControl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			base.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			parameterSet["Title"] = string.Format("Edit Account Settings - {0}", ForumApplication.SiteName);
			// On a demo licence, the suffix wraps the title set just above, so the site name stays
			// first.
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
			{
				parameterSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", parameterSet["Title"], Settings.Current.License.DaysLeft);
			}
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", parameterSet));
			base.Render(writer);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", parameterSet));
		}
		private void inner_RenderCallback(System.Web.UI.HtmlTextWriter writer)
		{
			// The "UserEdit" key carries the settings editor; the other keys match the names used
			// by the other forum pages.
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(parameterSet, "SignInOut", this.signInOut);
			this.AddToParameters(parameterSet, "UserEdit", this.userEditSettingsControl);
			this.AddToParameters(parameterSet, "Menu", this.fMenu);
			this.AddToParameters(parameterSet, "Breadcrumb", this.breadcrumb);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("UserAccountSettingsEdit", parameterSet));
		}
	}
}
