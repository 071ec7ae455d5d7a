/*
 * Runs an admin page for roles in which each step is its own request. The "action" and "id" query
 * values choose the state, and every child control event ends with a redirect instead of a panel
 * swap. PageState is a plain field rather than a ViewState entry, so it is rebuilt from the query
 * string on every request, postbacks included. LoadHandler then initializes the create/edit
 * control on a first request and shows the panel that matches the state.
 */
namespace RalbeTo.Forums.Admin.Pages
{
	using System;
	using System.Web.UI.WebControls;
	using RalbeTo.UI;
	using RalbeTo.Security;
	using RalbeTo.Menu;
    using RalbeTo.Forums.Components;

	/// <summary>
	/// Admin page for managing roles.
	/// </summary>
	[PageLink("~\\admin\\ManageRoles.aspx")]
    [RalbeTo.Menu.MenuItem("Roles", "Manage Roles", "ca9eb77b-881d-409f-ac45-1b33c0b53cab", "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f", 200, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "ManageRolesCallback")]
    internal class ManageRoles : AdminPageBase
	{
		#region controls
		protected Panel deleteRolePanel;
		protected Panel listRolePanel;
		protected RolesList redlCtrl;
		protected ConfirmDelete confirmDeleteCategoryCtrl;
		protected CreateEditRole cerCtrl;
		protected Panel modifyRolePanel;
		#endregion

		
		protected enum States
		{
			Create,
			List,
			Edit,
			Delete
		}
		/// <summary>
		/// Starts as List on each new page instance until LoadHandler sets it from the query
		/// string.
		/// </summary>
		States _state = States.List;

		protected override string[] RequirePermissions
		{
			get
			{
				return new string[]{"5a871fe9-dbc5-40f8-98af-405117f5c071"};
			}
		}

		private void LoadHandler(object sender, EventArgs e)
		{

			// This is evaluated on postbacks too, so a postback to a URL carrying an action keeps
			// that state. For example, ?action=delete&id=7 gives Delete on both the first request
			// and the confirming post.
			switch (Request["action"])
			{
				case("edit"):
					this.PageState = States.Edit;
					break;
				case("create"):
					this.PageState = States.Create;
					break;
				case("delete"):
					this.PageState = States.Delete;
					break;
				default:
					this.PageState = States.List;
					break;
			}

			// Initialization runs only on the first request for the URL, so the postback that
			// submits the form does not re-initialize cerCtrl.
			if (Page.IsPostBack == false)
			{
				if (this.PageState == States.Edit)
				{
					// A missing id becomes 0 through Convert.ToInt32, and a non-numeric id throws
					// FormatException.
					cerCtrl.Initialize(CreateEditMode.Edit, System.Convert.ToInt32(Request["id"]));
				}
				else if (this.PageState == States.Create)
				{
					cerCtrl.Initialize(CreateEditMode.Create);
				}
			}

			// modifyRolePanel is created visible, so it has to be hidden explicitly for List and
			// Delete. The other two panels are set straight from the state.
			if (this.PageState != States.Edit && this.PageState != States.Create)
				this.modifyRolePanel.Visible = false;

			this.deleteRolePanel.Visible = this.PageState == States.Delete;
			this.listRolePanel.Visible = this.PageState == States.List;
		}
		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cerCtrl.Cancel += new EventHandler(cerCtrl_Cancel);
			this.cerCtrl.Updated += new DataObjectEventHandler(cerCtrl_Updated);
			this.cerCtrl.Inserted += new DataObjectEventHandler(cerCtrl_Inserted);
			this.redlCtrl.Delete += new EditDeleteListEventHandler(redlCtrl_Delete);
			this.redlCtrl.Edit += new EditDeleteListEventHandler(redlCtrl_Edit);
			this.confirmDeleteCategoryCtrl.Yes += new EventHandler(confirmDeleteCategoryCtrl_Yes);
			this.confirmDeleteCategoryCtrl.No += new EventHandler(confirmDeleteCategoryCtrl_No);
			this.Load += new EventHandler(this.LoadHandler);
		}
		#endregion

		/// <summary>
		/// Cancel, Inserted and Updated all redirect to the bare page URL. Passing true ends the
		/// current response, and the new request, having no action value, lands in List.
		/// </summary>
		private void cerCtrl_Cancel(object sender, EventArgs e)
		{
			Response.Redirect(GetPageUri(typeof(ManageRoles)), true);
		}
		
		private void cerCtrl_Inserted(object sender, DataObjectEventArg e)
		{
			Response.Redirect(GetPageUri(typeof(ManageRoles)), true);
		}

		private void cerCtrl_Updated(object sender, DataObjectEventArg e)
		{
			Response.Redirect(GetPageUri(typeof(ManageRoles)), true);
		}

		/// <summary>
		/// Returns an array of MenuDisplayEventArgs that describe the links that appear on the govering menu when this control is being displayed.
		/// </summary>
		internal override RalbeTo.Menu.MenuDisplayEventArgs[] GetActions()
		{
			
			// Returns the same single link whatever the current state is.
			return new RalbeTo.Menu.MenuDisplayEventArgs[] { 
				new RalbeTo.Menu.MenuDisplayEventArgs("Create New", "", 
				string.Format("{0}?action=create", GetPageUri(typeof(ManageRoles))), true) };
			
		}

		/// <summary>
		/// The role id is read from the query string of the delete URL that redlCtrl_Delete built.
		/// The delete then runs only after the confirmation postback.
		/// </summary>
		private void confirmDeleteCategoryCtrl_Yes (object sender, EventArgs e)
		{
			// A missing id passes 0 to Role.Delete. The redirect that follows drops the query
			// string, so the page comes back in List.
			Role.Delete(System.Convert.ToInt32(this.Request["id"]));
			Response.Redirect(GetPageUri(typeof(ManageRoles)), true);
		}

		private void confirmDeleteCategoryCtrl_No (object sender, EventArgs e)
		{
			Response.Redirect(GetPageUri(typeof(ManageRoles)), true);
		}
	
		/// <summary>
		/// Returns an <see cref="RalbeTo.UI.ActionDescription"/> object that describes what this application does.
		/// </summary>
		internal override RalbeTo.UI.ActionDescription Description
		{
			get 
			{
				switch (PageState)
				{
					case States.Edit:
						return new ActionDescription("Edit Role", "Make changes to role");
					case States.Create:
						return new ActionDescription("Create Role", "Enter information to create role");
					case States.Delete:
						return new ActionDescription("Delete Role", "Confirm role delete");
					case States.List:
						return new ActionDescription("Roles", "View roles");
					default:
						return base.Description;
				}				
			}
		}

		/// <summary>
		/// An object identifying what state the page is in.
		/// </summary>
		protected States PageState
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		/// <summary>
		/// The ID from the event is written into the query string, where LoadHandler and the
		/// confirmation handler read it back on later requests.
		/// </summary>
		private void redlCtrl_Edit(object sender, EditDeleteListEventArgs e)
		{
			Response.Redirect(string.Format("{0}?action=edit&id={1}", GetPageUri(typeof(ManageRoles)), e.ID), true);
		}

		private void redlCtrl_Delete(object sender, EditDeleteListEventArgs e)
		{
			Response.Redirect(string.Format("{0}?action=delete&id={1}", GetPageUri(typeof(ManageRoles)), e.ID), true);
		}

        /// <summary>
        /// Unlike the forums page, no panel is hidden when the tree is built; LoadHandler decides
        /// visibility on every request. Panels are added to the form in create/edit, list, delete
        /// order, separated by whitespace literals.
        /// </summary>
        protected override void FrameworkInitialize()
        {
            this.modifyRolePanel = new System.Web.UI.WebControls.Panel();
            modifyRolePanel.ID = "modifyRolePanel";
            this.cerCtrl = new RalbeTo.UI.CreateEditRole();
            cerCtrl.ID = "cerCtrl";
            this.modifyRolePanel.Controls.Add(this.cerCtrl);
            this.modifyRolePanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            this.listRolePanel = new System.Web.UI.WebControls.Panel();
            listRolePanel.ID = "listRolePanel";
            this.listRolePanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
            this.redlCtrl = new RalbeTo.UI.RolesList();
            redlCtrl.ID = "redlCtrl";
            this.listRolePanel.Controls.Add(this.redlCtrl);
            this.listRolePanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            this.deleteRolePanel = new System.Web.UI.WebControls.Panel();
            deleteRolePanel.ID = "deleteRolePanel";
            this.deleteRolePanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n"));
            this.confirmDeleteCategoryCtrl = new RalbeTo.UI.ConfirmDelete();
            confirmDeleteCategoryCtrl.ID = "confirmDeleteCategoryCtrl";
            this.confirmDeleteCategoryCtrl.Text = "Are you sure you want to delete this Role?";
            this.deleteRolePanel.Controls.Add(this.confirmDeleteCategoryCtrl);
            this.deleteRolePanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            forumsForm = new System.Web.UI.HtmlControls.HtmlForm();
            forumsForm.ID = "Form1";
            forumsForm.Method = "post";
            forumsForm.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            forumsForm.Controls.Add(modifyRolePanel);
            forumsForm.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            forumsForm.Controls.Add(listRolePanel);
            forumsForm.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
            forumsForm.Controls.Add(deleteRolePanel);
            forumsForm.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t"));
            Template.Controls.Add(forumsForm);
            this.AddParsedSubObject(Template);
        }
    
    // Auto generated fields. Do not change or remove these declarations
    protected System.Web.UI.HtmlControls.HtmlForm forumsForm;
}
}
