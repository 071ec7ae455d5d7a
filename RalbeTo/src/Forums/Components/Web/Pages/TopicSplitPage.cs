/*
 * Builds the split-topic page the same way as the other forum pages. A post form wraps a templated
 * inner form holding the sign-in, menu, breadcrumb and SplitTopic controls. Render sets a "Split
 * Topic" title and writes it inside the layout's DefaultHeader and DefaultFooter. When the inner
 * form renders, its callback passes the controls to the SplitTopicPage layout section by name.
 */
using RalbeTo.Forums.UI;
using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo.Forums;
using System;
namespace RalbeTo.Forums.Components.Web.Pages
{
	internal class TopicSplitPage : PageBase
	{
		private SignInOutControl signInOut;
		private BreadcrumbControl breadcrumb;
		private ForumMenu fMenu;
		private SplitTopic splitTopicCtrl;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private TemplatedInnerForm _inner;
		/// <summary>
		/// The controls are built here so they join the control tree early in the lifecycle. The
		/// callback is hooked after the tree is assembled, so the inner form's markup comes from
		/// inner_RenderCallback.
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
			this.splitTopicCtrl = new SplitTopic();
			this._inner.AddParsedSubObject(this.splitTopicCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			base.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			parameterSet["Title"] = string.Format("Split Topic - {0}", ForumApplication.SiteName);
			// On a trial licence the days-left suffix is appended to the title already set, giving
			// for example "Split Topic - Site -- RalbeTo Forums Trial Version (12 Days Left)".
			if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
			{
				parameterSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", parameterSet["Title"], Settings.Current.License.DaysLeft);
			}
			// The title, including any trial suffix, reaches both the header and the footer
			// through the same parameter set.
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", parameterSet));
			base.Render(writer);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", parameterSet));
		}
		private void inner_RenderCallback(System.Web.UI.HtmlTextWriter writer)
		{
			// Keys such as "SplitTopic" and "Menu" are the names the SplitTopicPage section uses
			// to place each control.
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(parameterSet, "SignInOut", this.signInOut);
			this.AddToParameters(parameterSet, "SplitTopic", this.splitTopicCtrl);
			this.AddToParameters(parameterSet, "Menu", this.fMenu);
			this.AddToParameters(parameterSet, "Breadcrumb", this.breadcrumb);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("SplitTopicPage", parameterSet));
		}
	}
}
