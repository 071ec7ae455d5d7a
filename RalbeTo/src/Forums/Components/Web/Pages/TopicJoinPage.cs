/*
 * Builds and renders the page for joining a topic. FrameworkInitialize nests the sign-in box,
 * forum menu, breadcrumb and join-topic control in a TemplatedInnerForm inside a post form. Render
 * writes the layout's header section with a fixed title, then the page's controls, then the footer
 * section. The handler on the inner form's RenderCallback writes the JoinTopicPage section with
 * the controls as named parameters.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo;
using RalbeTo.Forums;
using RalbeTo.Forums.UI;
using RalbeTo.UI;

namespace RalbeTo.Forums.Components.Web.Pages
{
	/// <summary>
	///		Summary description for TopicJoinPage.
	/// </summary>
	internal class TopicJoinPage : PageBase
	{
		/// <summary>
		/// Created in FrameworkInitialize and passed to the layout in inner_RenderCallback.
		/// </summary>
		private SignInOutControl signInOut;
		private JoinTopic joinTopicCtrl;
		private ForumMenu fMenu;
		private BreadcrumbControl breadcrumb;		
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private RalbeTo.Forums.UI.TemplatedInnerForm _inner;

		/// <summary>
		/// The order of nesting matters. Children go into _inner, _inner into pageForm, and
		/// pageForm into the page, so the join control posts through the form.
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
			this.joinTopicCtrl = new RalbeTo.Forums.UI.JoinTopic();
			((System.Web.UI.IParserAccessor)this._inner).AddParsedSubObject(this.joinTopicCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			this.AddParsedSubObject(this.pageForm);
			// Connects the inner form to inner_RenderCallback, which supplies the JoinTopicPage
			// markup.
			this._inner.RenderCallback += new RalbeTo.Forums.UI.TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();

			paramSet["Title"] = string.Format("Join Topic - {0}", ForumApplication.SiteName);

            // With a demo key and 7 days left, the title becomes "Join Topic - MySite -- RalbeTo
            // Forums Trial Version (7 Days Left)".
            if (Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
            {
                paramSet["Title"] = string.Format("{0} -- RalbeTo Forums Trial Version ({1} Days Left)", paramSet["Title"], Settings.Current.License.DaysLeft);
            }

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", paramSet));

			// Outputs the form between the header and footer sections.
			base.Render(writer);

			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", paramSet));
		}

		private void inner_RenderCallback(HtmlTextWriter writer)
		{
			// Each control is passed under a fixed key. Renaming a key changes what JoinTopicPage
			// receives.
			IDictionary paramSet = this.GetLayoutProvider().GetParameterSet();
			AddToParameters(paramSet, "SignInOut", signInOut);
			AddToParameters(paramSet, "JoinTopic", joinTopicCtrl);
			AddToParameters(paramSet, "Menu", fMenu);
			AddToParameters(paramSet, "Breadcrumb", breadcrumb);
			writer.Write(GetLayout("SD_Forum__Pages").ApplySection("JoinTopicPage", paramSet));
		}
	}
}
