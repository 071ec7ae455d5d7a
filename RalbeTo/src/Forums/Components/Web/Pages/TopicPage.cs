/*
 * Builds the topic-list page from a post form that wraps a templated inner form. The inner form
 * holds the sign-in, menu, breadcrumb, topic-list and action-message controls. Render writes the
 * layout's DefaultHeader and DefaultFooter around the form. When the inner form renders, its
 * callback hands the child controls by name to the TopicListPage layout section, so the layout
 * decides where each one appears.
 */
using RalbeTo.Forums.UI;
using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo.Forums;
namespace RalbeTo.Forums.Components.Web.Pages
{
	internal class TopicPage : PageBase
	{
		private BreadcrumbControl breadcrumb;
		private SignInOutControl signInOut;
		private TopicList topicsCtrl;
		private DisplayForumActionMessage displayForumActionMessageCtrl;
		private ForumMenu fMenu;
		private System.Web.UI.HtmlControls.HtmlForm pageForm;
		private TemplatedInnerForm _inner;
		/// <summary>
		/// The controls are created and added during framework initialisation so that they are in
		/// the control tree before the page lifecycle runs. The render callback is attached last,
		/// so the inner form's output goes through inner_RenderCallback.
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
			this.topicsCtrl = new TopicList();
			this._inner.AddParsedSubObject(this.topicsCtrl);
			this.displayForumActionMessageCtrl = new DisplayForumActionMessage();
			this._inner.AddParsedSubObject(this.displayForumActionMessageCtrl);
			((System.Web.UI.IParserAccessor)this.pageForm).AddParsedSubObject(this._inner);
			base.AddParsedSubObject(this.pageForm);
			this._inner.RenderCallback += new TemplatedInnerFormRenderCallback(this.inner_RenderCallback);
		}
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			// The title has three cases: watched topics, the forum's name when the user may view
			// that forum, or a restricted notice. With no forum and no watched view, the layout's
			// default title is kept.
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			if (ForumContext.Current.Watched)
			{
				parameterSet["Title"] = string.Format("Watched Topics - {0}", ForumApplication.SiteName);
			}
			else if (ForumContext.Current.ForumID != Settings.Current.NullIntID)
			{
				if (ForumContext.Current.Permissions.CanView)
				{
					// The forum name is HTML-encoded so that markup in it shows as text in the
					// title.
					parameterSet["Title"] = string.Format("{0} - {1}", System.Web.HttpUtility.HtmlEncode(ForumContext.Current.CurrentForum.Name), ForumApplication.SiteName);
				}
				else
				{
					parameterSet["Title"] = string.Format("Restricted Forum - {0}", ForumApplication.SiteName);
				}
			}
			// Header and footer share one parameter set, so both see the same title.
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultHeader", parameterSet));
			base.Render(writer);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("DefaultFooter", parameterSet));
		}
		private void inner_RenderCallback(System.Web.UI.HtmlTextWriter writer)
		{
			// Each key, such as "Topics", pairs a control with its name in the TopicListPage
			// section.
			System.Collections.IDictionary parameterSet = this.GetLayoutProvider().GetParameterSet();
			this.AddToParameters(parameterSet, "SignInOut", this.signInOut);
			this.AddToParameters(parameterSet, "Topics", this.topicsCtrl);
			this.AddToParameters(parameterSet, "ActionMessage", this.displayForumActionMessageCtrl);
			this.AddToParameters(parameterSet, "Menu", this.fMenu);
			this.AddToParameters(parameterSet, "Breadcrumb", this.breadcrumb);
			writer.Write(this.GetLayout("SD_Forum__Pages").ApplySection("TopicListPage", parameterSet));
		}
	}
}
