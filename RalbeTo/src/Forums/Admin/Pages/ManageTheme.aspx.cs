/*
 * Runs the admin page for forum themes as a single form holding a stack of panels, each wrapping
 * one list or editor control, whose visibility the handlers switch. The control tree is built in
 * code during FrameworkInitialize, which runs before Init, so InitializeComponent can attach this
 * class's handlers to the child controls' events. On a first GET, the Load handler picks the panel
 * from the query string: a theme ID opens that theme's info view, action=create or action=import
 * opens the matching form, and otherwise the theme list stays. Buttons on the info view swap
 * panels within the same postback, while finishing or cancelling an editor redirects back to the
 * theme's info URL, so each edit ends on a fresh GET. The one value this class writes to ViewState
 * itself is the ID of the theme awaiting delete confirmation.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Security.Permissions;

using RalbeTo;
using RalbeTo.Forums;
using RalbeTo.UI;
using RalbeTo.Menu;
using RalbeTo.Forums.Components;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Forums.Admin.UI;

namespace RalbeTo.Forums.Admin.Pages
{
	[MenuItem("Themes", "Manage Forum Themes", "6eb3ed1a-d488-4c80-8e92-bef7c61cab25", "ef59bd61-1269-44e9-b395-4d629c2c8054", 1000, DisplayCallbackType=typeof(AdminMenuHandler), DisplayCallbackName="ManageForumThemesCallback")]
	[PageLink("~\\admin\\ManageTheme.aspx")]
	internal class ManageTheme : AdminPageBase
	{
		#region Controls
		/// <summary>
		/// These fields are assigned by BuildForm rather than by a markup parser, so they are null
		/// until FrameworkInitialize has run.
		/// </summary>
		private ForumThemesList forumThemeListCtrl;
		private Panel modifyForumThemesPanel;
		private CreateEditForumTheme createEditForumThemeCtrl;
		private ForumThemeInfo forumThemeInfoCtrl;
		private Panel forumThemeInfoPanel;
		private Panel cssSheetModifyPanel;
		private CreateEditCssSheet createEditCssSheetCtrl;
		private Panel cssParametersModifyPanel;
		private CssParametersEditor cssParametersEditorCtrl;
		private TextLabelEditor textLabelsEditorCtrl;
		private Panel textLabelsModifyPanel;
		private Panel layoutModifyPanel;
		private ForumLayoutEditor forumLayoutEditorCtrl;
		private BBCodesEditor bbcodesEditorCtrl;
		private Panel modifyBBCodesPanel;
		private ForumEmoticonList forumEmoticonListCtrl;
		private Button modifyEmoticonsGoBackBtn;
		private Panel modifyEmoticonsPanel;
		private ForumEmbeddedImagesList forumEmbeddedImagesListCtrl;
		private Button modifyEmbeddedImagesPanelGoBackBtn;
		private Panel modifyEmbeddedImagesPanel;
		private ForumLinkedImagesList forumLinkedImagesListCtrl;
		private Button modifyLinkedImagesPanelGoBackBtn;
		private Panel modifyLinkedImagesPanel;
		private ConfirmDelete confirmDeleteThemeCtrl;
		private Panel deleteThemePanel;
		private ImportForumTheme importForumThemeCtrl;
		private Panel importThemePanel;
		private Panel listForumThemesPanel;
		private HtmlForm Form1;
		#endregion

		/// <summary>
		/// Acts only on the first GET; on postbacks the panels keep the visibility they were given,
		/// and the event handlers below decide what changes.
		/// </summary>
		private void LoadHandler(object sender, System.EventArgs e)
		{
			if(!this.IsPostBack)
			{				
				// A theme ID in the query string wins over any action value. It shows the info
				// panel and hides the list control itself, while its enclosing list panel stays
				// visible but empty.
				if(this.Request.QueryString[ForumContext.ForumThemeIDQueryStringKey] != null)
				{
					this.forumThemeInfoPanel.Visible = true;
					forumThemeListCtrl.Visible = false;
				}
				else
				{
					// The action match ignores case and surrounding spaces, so "?action= Create "
					// opens the create form just as "?action=create" does.
					if(this.Request.QueryString["action"] != null && this.Request.QueryString["action"].ToLower().Trim() == "create")
					{
						forumThemeListCtrl.Visible = false;
						this.modifyForumThemesPanel.Visible = true;
						// The same create/edit control also serves editing, so the mode must be
						// set here before it renders.
						this.createEditForumThemeCtrl.Initialize(CreateEditMode.Create);
					}
					else if(this.Request.QueryString["action"] != null && this.Request.QueryString["action"].ToLower().Trim() == "import")
					{
						this.forumThemeListCtrl.Visible = false;
						this.importThemePanel.Visible = true;
					}
				}
			}
		}

		#region Actions
		/// <summary>
		/// Supplies two menu entries that link back to this page with action=create and
		/// action=import, which LoadHandler reads on the next GET.
		/// </summary>
		internal override MenuDisplayEventArgs[] GetActions()
		{
			return new MenuDisplayEventArgs[] {
												  new MenuDisplayEventArgs("Create New", "Create New Theme", String.Format("{0}?action=create", GetPageUri(typeof(ManageTheme))), true),
												  new MenuDisplayEventArgs("Import", "Import Theme", String.Format("{0}?action=import", GetPageUri(typeof(ManageTheme))), true)
											  };
		}
		#endregion

		/// <summary>
		/// Declares a single required permission key; a new array is built on each read.
		/// </summary>
		protected override string[] RequirePermissions
		{
			get
			{
				return new string[] { "90bd9033-4429-428f-9627-e8229004696c" };
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// The child controls already exist here because FrameworkInitialize ran first, so wiring
		/// their events cannot hit null fields.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			#region hooking up events
			forumThemeInfoCtrl.Copy += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_Copy);
			forumThemeInfoCtrl.Delete += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_Delete);
			forumThemeInfoCtrl.Edit += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_Edit);
			forumThemeInfoCtrl.EditBBCodes += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditBBCodes);
			forumThemeInfoCtrl.EditCssParameters += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditCssParameters);
			forumThemeInfoCtrl.EditCssSheet += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditCssSheet);
			forumThemeInfoCtrl.EditEmbeddedImages += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditEmbeddedImages);
			forumThemeInfoCtrl.EditEmoticons += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditEmoticons);
			forumThemeInfoCtrl.EditLayout += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditLayout);
			forumThemeInfoCtrl.EditLinkedImages += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditLinkedImages);
			forumThemeInfoCtrl.EditTextLabels += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_EditTextLabels);
			forumThemeInfoCtrl.Export += new RalbeTo.UI.DataObjectEventHandler(this.forumThemeInfoCtrl_Export);
			forumThemeListCtrl.Delete += new EditDeleteListEventHandler(forumThemeListCtrl_Delete);
			forumThemeListCtrl.Edit += new EditDeleteListEventHandler(this.forumThemeListCtrl_Edit);
			createEditForumThemeCtrl.Cancel += new EventHandler(this.createEditForumThemeCtrl_Cancel);
			createEditForumThemeCtrl.Updated += new DataObjectEventHandler(this.createEditForumThemeCtrl_Updated);
			createEditForumThemeCtrl.Inserted += new DataObjectEventHandler(this.createEditForumThemeCtrl_Inserted);
			createEditCssSheetCtrl.Cancel += new EventHandler(this.createEditCssSheet_Cancel);
			createEditCssSheetCtrl.Updated += new DataObjectEventHandler(this.createEditCssSheet_Updated);
			createEditCssSheetCtrl.Inserted += new DataObjectEventHandler(this.createEditCssSheet_Inserted);
			cssParametersEditorCtrl.Cancel += new EventHandler(this.cssParametersEditorCtrl_Cancel);
			cssParametersEditorCtrl.Updated += new DataObjectEventHandler(this.cssParametersEditorCtrl_Updated);
			textLabelsEditorCtrl.Updated += new DataObjectEventHandler(this.textLabelsEditorCtrl_Updated);
			textLabelsEditorCtrl.Cancel += new EventHandler(this.textLabelsEditorCtrl_Cancel);
			forumLayoutEditorCtrl.Cancel += new EventHandler(this.forumLayoutEditorCtrl_Cancel);
			forumLayoutEditorCtrl.Updated += new DataObjectEventHandler(this.forumLayoutEditorCtrl_Updated);
			bbcodesEditorCtrl.Updated += new DataObjectEventHandler(this.bbcodesEditorCtrl_Updated);
			bbcodesEditorCtrl.Cancel += new EventHandler(this.bbcodesEditorCtrl_Cancel);
			modifyEmoticonsGoBackBtn.Click += new EventHandler(this.modifyEmoticonsGoBackBtn_Click);
			modifyEmbeddedImagesPanelGoBackBtn.Click += new EventHandler(this.modifyEmbeddedImagesPanelGoBackBtn_Click);
			modifyLinkedImagesPanelGoBackBtn.Click += new EventHandler(this.modifyLinkedImagesPanelGoBackBtn_Click);
			confirmDeleteThemeCtrl.Yes += new System.EventHandler(this.confirmDeleteThemeCtrl_Yes);
			confirmDeleteThemeCtrl.No += new System.EventHandler(this.confirmDeleteThemeCtrl_No);
			importForumThemeCtrl.Success += new RalbeTo.UI.DataObjectEventHandler(this.importForumThemeCtrl_Success);
			this.Load += new System.EventHandler(this.LoadHandler);		
			#endregion
		}
		#endregion

		#region Control tree
		/// <summary>
		/// Builds the whole form into Template, then adds Template to the page as its parsed child,
		/// in place of what an .aspx parse would add.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			this.BuildControlTree(this.Template);
			this.AddParsedSubObject(this.Template);
		}

		private void BuildControlTree(Control parent)
		{
			AddParsedObjects(parent, this.BuildForm());
		}

		/// <summary>
		/// Creates each control, gives it a fixed ID, and wraps it in its own panel; only the theme
		/// list panel starts visible. The order of the panels in the final AddParsedObjects call is
		/// the order they render in.
		/// </summary>
		private HtmlForm BuildForm()
		{
			this.createEditForumThemeCtrl = Named(new CreateEditForumTheme(), "createEditForumThemeCtrl");
			this.modifyForumThemesPanel = CreatePanel("modifyForumThemesPanel", false, this.createEditForumThemeCtrl);

			this.forumThemeListCtrl = Named(new ForumThemesList(), "forumThemeListCtrl");
			this.listForumThemesPanel = CreatePanel("listForumThemesPanel", true, this.forumThemeListCtrl);

			this.forumThemeInfoCtrl = Named(new ForumThemeInfo(), "forumThemeInfoCtrl");
			this.forumThemeInfoPanel = CreatePanel("forumThemeInfoPanel", false, this.forumThemeInfoCtrl);

			this.createEditCssSheetCtrl = Named(new CreateEditCssSheet(), "createEditCssSheetCtrl");
			this.cssSheetModifyPanel = CreatePanel("cssSheetModifyPanel", false, this.createEditCssSheetCtrl);

			this.cssParametersEditorCtrl = Named(new CssParametersEditor(), "cssParametersEditorCtrl");
			this.cssParametersModifyPanel = CreatePanel("cssParametersModifyPanel", false, this.cssParametersEditorCtrl);

			this.textLabelsEditorCtrl = Named(new TextLabelEditor(), "textLabelsEditorCtrl");
			this.textLabelsModifyPanel = CreatePanel("textLabelsModifyPanel", false, this.textLabelsEditorCtrl);

			this.forumLayoutEditorCtrl = Named(new ForumLayoutEditor(), "forumLayoutEditorCtrl");
			this.layoutModifyPanel = CreatePanel("layoutModifyPanel", false, this.forumLayoutEditorCtrl);

			this.bbcodesEditorCtrl = Named(new BBCodesEditor(), "bbcodesEditorCtrl");
			this.modifyBBCodesPanel = CreatePanel("modifyBBCodesPanel", false, this.bbcodesEditorCtrl);

			this.forumEmoticonListCtrl = Named(new ForumEmoticonList(), "forumEmoticonListCtrl");
			this.modifyEmoticonsGoBackBtn = CreateGoBackButton("modifyEmoticonsGoBackBtn");
			this.modifyEmoticonsPanel = CreateListPanel("modifyEmoticonsPanel", this.forumEmoticonListCtrl, this.modifyEmoticonsGoBackBtn);

			this.forumEmbeddedImagesListCtrl = Named(new ForumEmbeddedImagesList(), "forumEmbeddedImagesListCtrl");
			this.modifyEmbeddedImagesPanelGoBackBtn = CreateGoBackButton("modifyEmbeddedImagesPanelGoBackBtn");
			this.modifyEmbeddedImagesPanel = CreateListPanel("modifyEmbeddedImagesPanel", this.forumEmbeddedImagesListCtrl, this.modifyEmbeddedImagesPanelGoBackBtn);

			this.forumLinkedImagesListCtrl = Named(new ForumLinkedImagesList(), "forumLinkedImagesListCtrl");
			this.modifyLinkedImagesPanelGoBackBtn = CreateGoBackButton("modifyLinkedImagesPanelGoBackBtn");
			this.modifyLinkedImagesPanel = CreateListPanel("modifyLinkedImagesPanel", this.forumLinkedImagesListCtrl, this.modifyLinkedImagesPanelGoBackBtn);

			this.confirmDeleteThemeCtrl = Named(new ConfirmDelete(), "confirmDeleteThemeCtrl");
			// The prompt text is fixed here, so both delete paths, from the list and from the info
			// view, show the same question.
			this.confirmDeleteThemeCtrl.Text = "Are you sure you want to delete this Theme?";
			this.deleteThemePanel = CreatePanel("deleteThemePanel", false, this.confirmDeleteThemeCtrl);

			this.importForumThemeCtrl = Named(new ImportForumTheme(), "importForumThemeCtrl");
			this.importThemePanel = CreatePanel("importThemePanel", false, this.importForumThemeCtrl);

			this.Form1 = new HtmlForm();
			this.Form1.ID = "Form1";
			this.Form1.Method = "post";
			// The whitespace strings become literal controls that reproduce markup-style line
			// breaks and indentation between the panels.
			AddParsedObjects(this.Form1,
				"\r\n\t\t\t", this.modifyForumThemesPanel,
				"\r\n\t\t\t", this.listForumThemesPanel,
				"\r\n\t\t\t", this.forumThemeInfoPanel,
				"\r\n\t\t\t", this.cssSheetModifyPanel,
				"\r\n\t\t\t", this.cssParametersModifyPanel,
				"\r\n\t\t\t", this.textLabelsModifyPanel,
				"\r\n\t\t\t", this.layoutModifyPanel,
				"\r\n\t\t\t", this.modifyBBCodesPanel,
				"\r\n\t\t\t", this.modifyEmoticonsPanel,
				"\r\n\t\t\t", this.modifyEmbeddedImagesPanel,
				"\r\n\t\t\t", this.modifyLinkedImagesPanel,
				"\r\n\t\t\t", this.deleteThemePanel,
				"\r\n\t\t\t", this.importThemePanel,
				"\r\n\t\t");
			return this.Form1;
		}

		/// <summary>
		/// A fixed ID keeps each control's naming the same on every request, which view state and
		/// postback event routing depend on.
		/// </summary>
		private static T Named<T>(T control, string id) where T : Control
		{
			control.ID = id;
			return control;
		}

		/// <summary>
		/// Wraps one control in a panel with the given starting visibility, padding it with literal
		/// whitespace.
		/// </summary>
		private static Panel CreatePanel(string id, bool visible, Control content)
		{
			Panel panel = new Panel();
			panel.ID = id;
			panel.Visible = visible;
			AddParsedObjects(panel, "\r\n\t\t\t\t", content, "\r\n\t\t\t");
			return panel;
		}

		/// <summary>
		/// Places the list and its Go Back button in separate paragraphs inside a panel that always
		/// starts hidden.
		/// </summary>
		private static Panel CreateListPanel(string id, Control list, Button goBackButton)
		{
			Panel panel = new Panel();
			panel.ID = id;
			panel.Visible = false;
			AddParsedObjects(panel, "\r\n\t\t\t\t<P>\r\n\t\t\t\t\t", list, "</P>\r\n\t\t\t\t<P>\r\n\t\t\t\t\t", goBackButton, "</P>\r\n\t\t\t");
			return panel;
		}

		/// <summary>
		/// With validation turned off, Go Back posts back even when validators elsewhere on the
		/// form would fail.
		/// </summary>
		private static Button CreateGoBackButton(string id)
		{
			Button button = new Button();
			button.ID = id;
			button.CausesValidation = false;
			button.Text = "Go Back";
			return button;
		}

		/// <summary>
		/// Strings become LiteralControl instances; anything else is passed as is. The cast to
		/// IParserAccessor is needed because Control implements AddParsedSubObject explicitly.
		/// </summary>
		private static void AddParsedObjects(Control parent, params object[] items)
		{
			IParserAccessor accessor = parent;
			foreach(object item in items)
			{
				if(item is string)
					accessor.AddParsedSubObject(new LiteralControl((string)item));
				else
					accessor.AddParsedSubObject(item);
			}
		}
		#endregion

		#region Forum Theme List		
		private void forumThemeListCtrl_Edit(object sender, EditDeleteListEventArgs e)
		{
			// Redirects rather than swapping panels, so the info view loads through LoadHandler's
			// theme ID branch on a clean GET.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(e.ID.ToString())), true);
		}
		#endregion

		#region Create/Update Forum Theme
		private void createEditForumThemeCtrl_Cancel(object sender, System.EventArgs e)
		{
			// Request[...] searches the query string, form, cookies and server variables. Because
			// Redirect with endResponse true ends the request, the list-page redirect below runs
			// only when no theme ID is present, e.g. when a create is cancelled.
			if(this.Request[ForumContext.ForumThemeIDQueryStringKey] != null)
				this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);

			this.Response.Redirect(String.Format("{0}", GetPageUri(typeof(ManageTheme))), true);			
		}

		private void createEditForumThemeCtrl_Updated(object sender, DataObjectEventArg e)
		{		
			// Goes to the info page of the theme ID carried by the event; after an insert that is
			// the newly created theme.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(e.ID.ToString())), true);
		}		

		private void createEditForumThemeCtrl_Inserted(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(e.ID.ToString())), true);		
		}
		#endregion

		#region Forum Theme Info
		/// <summary>
		/// Swaps panels within this postback and loads the editor in edit mode with the event's ID;
		/// no redirect happens until the editor raises Updated or Cancel.
		/// </summary>
		private void forumThemeInfoCtrl_Edit(object sender, DataObjectEventArg e)
		{
			this.modifyForumThemesPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
			this.createEditForumThemeCtrl.Initialize(CreateEditMode.Edit, e.ID);
		}
		#endregion

		#region Create/Update Css Sheet
		private void createEditCssSheet_Cancel(object sender, System.EventArgs e)
		{
			// All three CSS sheet outcomes return to the info page of the theme ID taken from the
			// current request, not from the event.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void createEditCssSheet_Inserted(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void createEditCssSheet_Updated(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void forumThemeInfoCtrl_EditCssSheet(object sender, DataObjectEventArg e)
		{
			// Hides the info panel so that only the sheet editor shows, then initializes the
			// editor with the event's ID.
			this.cssSheetModifyPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
			this.createEditCssSheetCtrl.Initialize(CreateEditMode.Edit, e.ID);				
		}
		#endregion

		#region Modify Css Parameters
		private void cssParametersEditorCtrl_Updated(object sender, DataObjectEventArg e)
		{
			// Saving and cancelling both return to the same theme info URL.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void cssParametersEditorCtrl_Cancel(object sender, System.EventArgs e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void forumThemeInfoCtrl_EditCssParameters(object sender, DataObjectEventArg e)
		{
			this.cssParametersModifyPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
			// Unlike the layout editor, this editor is initialized without the event's ID.
			this.cssParametersEditorCtrl.Initialize();						
		}
		#endregion

		#region  Text Labels
		private void textLabelsEditorCtrl_Cancel(object sender, System.EventArgs e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void textLabelsEditorCtrl_Updated(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void forumThemeInfoCtrl_EditTextLabels(object sender, DataObjectEventArg e)
		{
			// Swaps the info view for the text label editor and initializes it without an ID.
			this.textLabelsModifyPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
			this.textLabelsEditorCtrl.Initialize();
		}
		#endregion

		#region Layout
		private void forumLayoutEditorCtrl_Cancel(object sender, System.EventArgs e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void forumLayoutEditorCtrl_Updated(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void forumThemeInfoCtrl_EditLayout(object sender, DataObjectEventArg e)
		{
			this.layoutModifyPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
			// The layout editor is the only one of these editors given the event's ID on
			// initialization.
			this.forumLayoutEditorCtrl.Initialize(e.ID);			
		}
		#endregion

		#region BBCodes
		private void bbcodesEditorCtrl_Cancel(object sender, System.EventArgs e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void bbcodesEditorCtrl_Updated(object sender, DataObjectEventArg e)
		{
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);		
		}

		private void forumThemeInfoCtrl_EditBBCodes(object sender, DataObjectEventArg e)
		{
			this.modifyBBCodesPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;			
			// Shows the BBCode editor in place of the info view and initializes it without an ID.
			this.bbcodesEditorCtrl.Initialize();
		}
		#endregion

		#region Emoticons
		private void modifyEmoticonsGoBackBtn_Click(object sender, System.EventArgs e)
		{
			// Go Back returns to the info page for the theme ID in the current request.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void forumThemeInfoCtrl_EditEmoticons(object sender, DataObjectEventArg e)
		{
			// Only visibility changes here; the emoticon list is not initialized by this class.
			this.modifyEmoticonsPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
		}
		#endregion

		#region Embedded images
		private void modifyEmbeddedImagesPanelGoBackBtn_Click(object sender, System.EventArgs e)
		{
			// Returns to the theme info URL built from the ID in the current request.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void forumThemeInfoCtrl_EditEmbeddedImages(object sender, DataObjectEventArg e)
		{
			// As with emoticons, this only switches panels and leaves the list to load itself.
			this.modifyEmbeddedImagesPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;
		}
		#endregion

		#region Linked images
		private void modifyLinkedImagesPanelGoBackBtn_Click(object sender, System.EventArgs e)
		{
			// Returns to the theme info URL built from the ID in the current request.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, this.Server.UrlEncode(this.Request[ForumContext.ForumThemeIDQueryStringKey])), true);
		}

		private void forumThemeInfoCtrl_EditLinkedImages(object sender, DataObjectEventArg e)
		{
			// Switches from the info view to the linked images list without initializing the list.
			this.modifyLinkedImagesPanel.Visible = true;
			this.forumThemeInfoPanel.Visible = false;		
		}
		#endregion

		#region Copy
		private void forumThemeInfoCtrl_Copy(object sender, DataObjectEventArg e)
		{
			// Loads the theme by the event's ID and takes the result of Copy; the redirect then
			// opens the copy's info page, not the source's.
			ForumTheme theme = ForumTheme.Load(e.ID).Copy();

			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, theme.ID), true);
		}
		#endregion

		#region Delete
		private void confirmDeleteThemeCtrl_Yes(object sender, System.EventArgs e)
		{
			// Deletes the theme (none if no Delete stored an ID), then redirects to the list page with no theme ID.
			if (this.ViewState["DeleteThemeID"] != null) ForumTheme.Delete(this.DeleteThemeID);
			this.Response.Redirect(String.Format("{0}", GetPageUri(typeof(ManageTheme))), true);		
		}

		private void confirmDeleteThemeCtrl_No(object sender, System.EventArgs e)
		{
			// Declining drops the stored ID simply by leaving this page for the list.
			this.Response.Redirect(String.Format("{0}", GetPageUri(typeof(ManageTheme))), true);					
		}

		/// <summary>
		/// Stores the ID in ViewState before showing the confirm panel, so the later Yes postback
		/// can still read it. The list event's ID must unbox or convert to int here.
		/// </summary>
		private void forumThemeListCtrl_Delete(object sender, EditDeleteListEventArgs e)
		{
			this.listForumThemesPanel.Visible = false;
			this.deleteThemePanel.Visible = true;
			this.DeleteThemeID = (int)e.ID;
		}

		private void forumThemeInfoCtrl_Delete(object sender, DataObjectEventArg e)
		{
			this.forumThemeInfoPanel.Visible = false;
			this.deleteThemePanel.Visible = true;
			// Same flow as a delete from the list, but reached from a single theme's info view.
			this.DeleteThemeID = e.ID;
		}

		/// <summary>
		/// The value round-trips through the page's ViewState, so it is available only on postbacks
		/// of the same page. Reading it before a value has been stored fails on the unboxing cast.
		/// </summary>
		private int DeleteThemeID
		{
			get {
				return (int)this.ViewState["DeleteThemeID"];
			}
			set {
				this.ViewState["DeleteThemeID"] = value;
			}
		}
		#endregion

		#region Import
		private void importForumThemeCtrl_Success(object sender, RalbeTo.UI.DataObjectEventArg e)
		{
			// Opens the info page of the theme that was just imported, using the ID from the
			// event.
			this.Response.Redirect(String.Format("{0}?{1}={2}", GetPageUri(typeof(ManageTheme)), ForumContext.ForumThemeIDQueryStringKey, e.ID), true);
		}
		#endregion

		#region Export
		private void forumThemeInfoCtrl_Export(object sender, RalbeTo.UI.DataObjectEventArg e)
		{
			// Leaves this page for a separate export page, passing export=theme and the theme's ID
			// in the query string.
			this.Response.Redirect(String.Format("{0}?export=theme&id={1}", Globals.UriHelper("~\\export.aspx"), e.ID), true);
		}
		#endregion

		#region Description
		/// <summary>
		/// The order of the checks matters. The create check comes before the panel check because
		/// create and edit share modifyForumThemesPanel: on ?action=create that panel is visible,
		/// but the title reads "Create Forum Theme".
		/// </summary>
		internal override RalbeTo.UI.ActionDescription Description
		{
			get {
				
				// A child's Visible reads false when its panel is hidden, so this is true only
				// while the import panel is shown.
				if(this.importForumThemeCtrl.Visible)
					return new ActionDescription("Import Forum Theme", "Import a forum theme from an xml file.");
				if(this.Request.QueryString["action"] != null && this.Request.QueryString["action"].ToLower().Trim() == "create")
					return new ActionDescription("Create Forum Theme", "Enter information to create a new forum theme");
				// Editing opened from the info view posts back to a URL without an action value,
				// so it reaches this branch and is titled as an edit.
				if(this.modifyForumThemesPanel.Visible)
					return new ActionDescription("Edit Forum Theme", "Make changes to the forum theme");
				else if(this.cssSheetModifyPanel.Visible)
					return new ActionDescription("Edit CSS Sheet", "Make changes to the CSS sheet");
				else if(forumThemeInfoPanel.Visible)
					return new ActionDescription("Manage Forum Theme", "Make changes to the forum theme");
				else if(modifyEmoticonsPanel.Visible)
					return new ActionDescription("Manage Emoticons", "Make changes to the emoticons ");
				else if(layoutModifyPanel.Visible)
					return new ActionDescription("Edit Layout", "Make changes to this layout");
				else if(textLabelsModifyPanel.Visible)
					return new ActionDescription("Manage Text Labels", "Make changes to the text labels");
				else if(modifyBBCodesPanel.Visible)
					return new ActionDescription("Manage BBCodes", "Make changes to the BBCodes");
				else if(cssParametersModifyPanel.Visible)
					return new ActionDescription("Manage CSS Parameters", "Make changes to the CSS parameters");
				else if(modifyEmbeddedImagesPanel.Visible)
					return new ActionDescription("Manage Embedded Images", "Make changes to the embedded images");
				else if(modifyLinkedImagesPanel.Visible)
					return new ActionDescription("Manage Link Images", "Make changes to the linked images");
				else
					return new ActionDescription("Forum Themes", "Manage forum themes");									
			}
		}
		#endregion		
	}
}
