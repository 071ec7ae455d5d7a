/*
 * Runs an admin page that lists forum categories and forums and lets the user create, edit or
 * delete them, all on one URL. FrameworkInitialize builds five hidden panels, each holding one
 * child control, and InitializeComponent subscribes to their events. Each handler then moves the
 * page to a member of States, shows one panel and hides the one it came from. The current state is
 * kept in ViewState under "state", and the ID awaiting deletion under "categoryID" or "forumID",
 * so a later confirming postback can find it. A first request picks its state from the "action"
 * query value.
 */
namespace RalbeTo.Forums.Admin.Pages
{
	using System;
	using System.Web.UI.WebControls;
	using RalbeTo.UI;
	using RalbeTo.Forums.Admin.UI;
	using RalbeTo.Forums.Components;
	using RalbeTo.Security;

	/// <summary>
	/// Admin page for managing categories and forums.
	/// </summary>
	[RalbeTo.UI.PageLink("~\\admin\\ManageForums.aspx")]
    [RalbeTo.Menu.MenuItem("Forums", "Manage Categories and Forums", "16778129-48ff-44aa-bdf9-17d629953eaa", "ef59bd61-1269-44e9-b395-4d629c2c8054", -1000, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "ManageForumsCallback")]
	internal class ManageForums : AdminPageBase
	{
		#region controls
		/// <summary>
		/// Each panel wraps one child control, and the handlers below switch them in pairs, showing
		/// one panel and hiding another.
		/// </summary>
		protected Panel modifyForumPanel;
		protected Panel listForumPanel;
		protected Panel deleteForumPanel;
		protected CategoryForumEditList forumEditControl;
		protected Panel deleteCategoryPanel;
		protected Panel modifyCategoriesPanel;
		protected CreateEditCategory cecCtrl;
		protected CreateEditForum cefCtrl;
		protected ConfirmDelete confirmDeleteCategoryCtrl;
		protected ConfirmDelete confirmDeleteForumCtrl;
		protected System.Web.UI.HtmlControls.HtmlForm forumsForm;
		#endregion

		
		/// <summary>
		/// Values are stored in ViewState through PageState and read back by Description to pick
		/// the heading text. List is also what PageState returns when nothing has been stored yet.
		/// </summary>
		protected enum States
		{
			List,
			InsertCategory,
			EditCategory,
			DeleteCategory,
			InsertForum,
			EditForum,
			DeleteForum
		}


		protected override string[] RequirePermissions
		{
			get
			{
				return new string[]{"49a2560a-efe8-486d-87e3-79c8898ed59d"};
			}
		}

		/// <summary>
		/// Runs only on the first request. On postbacks, state and panel visibility are left to the
		/// handlers of whichever child control raised an event. The "action" values match the links
		/// built by GetActions, and any other or missing value, including null, falls into List.
		/// </summary>
		private void LoadHandler(object sender, EventArgs e)
		{
			if (!IsPostBack)
			{
				switch (Request["action"])
				{								
					case("createCategory"):
						// Returning here leaves listForumPanel hidden, as FrameworkInitialize
						// created it, so only the create form is shown.
						this.PageState = States.InsertCategory;
						modifyCategoriesPanel.Visible = true;
						cecCtrl.Initialize(CreateEditMode.Create);
						return;
					case("createForum"):
						this.PageState = States.InsertForum;
						modifyForumPanel.Visible = true;
						cefCtrl.Initialize(CreateEditMode.Create);
						return;
					default:
						this.PageState = States.List;
						listForumPanel.Visible = true;
						return;
				}
			}
		}

		
		/// <summary>
		/// Returns an array of MenuDisplayEventArgs that describe the links that appear on the govering menu when this control is being displayed.
		/// </summary>
		internal override RalbeTo.Menu.MenuDisplayEventArgs[] GetActions()
		{
			// Forum creation is offered only when at least one category exists. With zero
			// categories the menu has one link; with one or more it has two. Both links point back
			// to this page with an action value that LoadHandler reads.
			if (RalbeTo.Forums.Components.Category.ReadOnlyCategories.Count > 0)
				return new RalbeTo.Menu.MenuDisplayEventArgs[] 
				{
					new RalbeTo.Menu.MenuDisplayEventArgs("Create New Category", "", string.Format("{0}?action=createCategory", GetPageUri(typeof(ManageForums))), true),
					new RalbeTo.Menu.MenuDisplayEventArgs("Create New Forum", "", string.Format("{0}?action=createForum", GetPageUri(typeof(ManageForums))), true)
				};
			else
				return new RalbeTo.Menu.MenuDisplayEventArgs[] { new RalbeTo.Menu.MenuDisplayEventArgs("Create New Category", "", string.Format("{0}?action=createCategory", GetPageUri(typeof(ManageForums))), true) };
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so the Load handler and the child control
		/// events are subscribed before the page raises them. The child controls already exist at
		/// this point because FrameworkInitialize runs earlier in the page lifecycle.
		/// </summary>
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
			// Wire events
			this.cecCtrl.Inserted += new DataObjectEventHandler(cecCtrl_Inserted);
			this.cecCtrl.Updated += new DataObjectEventHandler(cecCtrl_Updated);
			this.cecCtrl.Cancel += new EventHandler(cecCtrl_Cancel);
			this.cefCtrl.Inserted += new DataObjectEventHandler(cefCtrl_Inserted);
			this.cefCtrl.Updated += new DataObjectEventHandler(cefCtrl_Updated);
			this.cefCtrl.Cancel += new EventHandler(cefCtrl_Cancel);
			this.forumEditControl.DeleteCategory += new DataObjectEventHandler(forumEditControl_DeleteCategory);
			this.forumEditControl.DeleteForum += new DataObjectEventHandler(forumEditControl_DeleteForum);
			this.forumEditControl.EditCategory += new DataObjectEventHandler(forumEditControl_EditCategory);
			this.forumEditControl.EditForum += new DataObjectEventHandler(forumEditControl_EditForum);
			this.forumEditControl.InsertCategory += new EventHandler(forumEditControl_InsertCategory);
			this.forumEditControl.InsertForum += new DataObjectEventHandler(forumEditControl_InsertForum);
			this.confirmDeleteForumCtrl.Yes += new EventHandler(confirmDeleteForumCtrl_Yes);
			this.confirmDeleteForumCtrl.No += new EventHandler(confirmDeleteForumCtrl_No);
			this.confirmDeleteCategoryCtrl.Yes += new EventHandler(confirmDeleteCategoryCtrl_Yes);
			this.confirmDeleteCategoryCtrl.No += new EventHandler(confirmDeleteCategoryCtrl_No);
			this.Load += new EventHandler(this.LoadHandler);
		}
		#endregion

		/// <summary>
		/// Only records the category ID and shows the confirmation. Nothing is deleted until
		/// confirmDeleteCategoryCtrl raises Yes on a later postback, which reads the ID back from
		/// ViewState.
		/// </summary>
		private void forumEditControl_DeleteCategory (object sender, DataObjectEventArg e)
		{
			this.PageState = States.DeleteCategory;
			this.ViewState["categoryID"] = e.ID;

			deleteCategoryPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		private void forumEditControl_DeleteForum(object sender, DataObjectEventArg e)
		{
			this.PageState = States.DeleteForum;
			this.ViewState["forumID"] = e.ID;

			deleteForumPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		private void forumEditControl_EditCategory(object sender, DataObjectEventArg e)
		{
			this.PageState = States.EditCategory;
			cecCtrl.Initialize(CreateEditMode.Edit, e.ID);
			modifyCategoriesPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		private void forumEditControl_EditForum(object sender, DataObjectEventArg e)
		{
			this.PageState = States.EditForum;
			cefCtrl.Initialize(CreateEditMode.Edit, e.ID);
			modifyForumPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		private void forumEditControl_InsertCategory(object sender, EventArgs e)
		{
			this.PageState = States.InsertCategory;
			cecCtrl.Initialize(CreateEditMode.Create);
			modifyCategoriesPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		/// <summary>
		/// The ID carried by the event is passed to SetDefaultCategory before Initialize is called
		/// in Create mode, so the create form already has a category when it is prepared.
		/// </summary>
		private void forumEditControl_InsertForum(object sender, DataObjectEventArg e)
		{
			this.PageState = States.InsertForum;
			cefCtrl.SetDefaultCategory(e.ID);
			cefCtrl.Initialize(CreateEditMode.Create);
			modifyForumPanel.Visible = true;
			listForumPanel.Visible = false;
		}

		/// <summary>
		/// Cancel, Updated and Inserted on both create/edit controls end the same way: the state
		/// returns to List and the list panel is shown again.
		/// </summary>
		private void cecCtrl_Cancel(object sender, EventArgs e)
		{
			this.PageState = States.List;
			modifyCategoriesPanel.Visible = false;
			listForumPanel.Visible = true;
		}
		
		private void cecCtrl_Updated(object sender, DataObjectEventArg e)
		{
			this.PageState = States.List;
			modifyCategoriesPanel.Visible = false;
			listForumPanel.Visible = true;
		}

		private void cecCtrl_Inserted(object sender, DataObjectEventArg e)
		{
			this.PageState = States.List;
			modifyCategoriesPanel.Visible = false;
			listForumPanel.Visible = true;
		}

		private void cefCtrl_Cancel (object sender, EventArgs e)
		{
			this.PageState = States.List;
			listForumPanel.Visible = true;
			modifyForumPanel.Visible = false;
		}
		
		private void cefCtrl_Updated(object sender, DataObjectEventArg e)
		{
			this.PageState = States.List;
			listForumPanel.Visible = true;
			modifyForumPanel.Visible = false;
		}

		private void cefCtrl_Inserted(object sender, DataObjectEventArg e)
		{
			this.PageState = States.List;
			listForumPanel.Visible = true;
			modifyForumPanel.Visible = false;
		}

		private void confirmDeleteCategoryCtrl_Yes (object sender, EventArgs e)
		{
			this.PageState = States.List;
			// If the "categoryID" entry is missing, Convert.ToInt32 of null yields 0, and 0 is
			// what reaches Category.Delete. PageState is set to List before the delete call runs.
			Category.Delete(System.Convert.ToInt32(this.ViewState["categoryID"]));
			deleteCategoryPanel.Visible = false;
			listForumPanel.Visible = true;
		}

		private void confirmDeleteCategoryCtrl_No (object sender, EventArgs e)
		{
            this.PageState = States.List;
			deleteCategoryPanel.Visible = false;
			listForumPanel.Visible = true;
		}
	
		private void confirmDeleteForumCtrl_Yes (object sender, EventArgs e)
		{
			this.PageState = States.List;
			// The ID was stored by forumEditControl_DeleteForum on the earlier postback. As with
			// categories, a missing entry becomes 0.
			Forum.Delete (System.Convert.ToInt32(this.ViewState["forumID"]));
			deleteForumPanel.Visible = false;
			listForumPanel.Visible = true;
		}
		
		private void confirmDeleteForumCtrl_No (object sender, EventArgs e)
		{
			this.PageState = States.List;
			deleteForumPanel.Visible = false;
			listForumPanel.Visible = true;
		}

		/// <summary>
		/// Returns an <see cref="RalbeTo.UI.ActionDescription"/> object that describes what this application does.
		/// </summary>
		internal override RalbeTo.UI.ActionDescription Description
		{
			get 
			{
				// Every named member has its own case, so the default branch is reached only for
				// an integer value outside the enum.
				switch (this.PageState)
				{
					case States.EditCategory:
						return new ActionDescription("Edit Category", "Make changes to category");
					case States.EditForum:
						return new ActionDescription("Edit Forum", "Make changes to forum ");
					case States.InsertCategory:
						return new ActionDescription("Create Category", "Enter information to create category");
					case States.InsertForum:
						return new ActionDescription("Create Forum", "Enter information to create forum");
					case States.DeleteCategory:
						return new ActionDescription("Delete Category", "Confirm category delete:");
					case States.DeleteForum:
						return new ActionDescription("Delete Forum", "Confirm forum delete");
					case States.List:
						return new ActionDescription("Forums", "Manage categories and forums");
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
				// On a first request nothing has been stored under "state", so the getter falls
				// back to List. A stored value is unboxed back to States.
				object o = this.ViewState["state"];
				if (o != null) return (States)o;
				else return States.List;
			}
			set
			{
				this.ViewState["state"] = value;
			}
		}

		/// <summary>
		/// Builds the control tree in code. Each panel receives its child control between
		/// whitespace literals, and all five start hidden. They are added to the form in this
		/// order, which is the order they render in. The form goes into Template, and Template
		/// becomes the page's parsed child.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			this.modifyCategoriesPanel = new System.Web.UI.WebControls.Panel();
			modifyCategoriesPanel.ID = "modifyCategoriesPanel";
			modifyCategoriesPanel.Visible = false;
			this.modifyCategoriesPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
			this.cecCtrl = new RalbeTo.Forums.Admin.UI.CreateEditCategory();
			cecCtrl.ID = "cecCtrl";
			this.modifyCategoriesPanel.Controls.Add(this.cecCtrl);
			this.modifyCategoriesPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));

			this.modifyForumPanel = new System.Web.UI.WebControls.Panel();
			modifyForumPanel.ID = "modifyForumPanel";
			modifyForumPanel.Visible = false;
			this.modifyForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
			this.cefCtrl = new RalbeTo.Forums.Admin.UI.CreateEditForum();
			cefCtrl.ID = "cefCtrl";
			this.modifyForumPanel.Controls.Add(this.cefCtrl);
			this.modifyForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));

			this.listForumPanel = new System.Web.UI.WebControls.Panel();
			listForumPanel.ID = "listForumPanel";
			listForumPanel.Visible = false;
			this.listForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
			this.forumEditControl = new RalbeTo.Forums.Admin.UI.CategoryForumEditList();
			forumEditControl.ID = "forumEditControl";
			this.listForumPanel.Controls.Add(this.forumEditControl);
			this.listForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));

			this.deleteForumPanel = new System.Web.UI.WebControls.Panel();
			deleteForumPanel.ID = "deleteForumPanel";
			deleteForumPanel.Visible = false;
			this.deleteForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
			this.confirmDeleteForumCtrl = new RalbeTo.UI.ConfirmDelete();
			confirmDeleteForumCtrl.ID = "confirmDeleteForumCtrl";
			this.confirmDeleteForumCtrl.Text = "Are you sure you want to delete this forum?";
			this.deleteForumPanel.Controls.Add(this.confirmDeleteForumCtrl);
			this.deleteForumPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));

			this.deleteCategoryPanel = new System.Web.UI.WebControls.Panel();
			deleteCategoryPanel.ID = "deleteCategoryPanel";
			deleteCategoryPanel.Visible = false;
			this.deleteCategoryPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t\t"));
			this.confirmDeleteCategoryCtrl = new RalbeTo.UI.ConfirmDelete();
			confirmDeleteCategoryCtrl.ID = "confirmDeleteCategoryCtrl";
			this.confirmDeleteCategoryCtrl.Text = "Are you sure you want to delete this category?";
			this.deleteCategoryPanel.Controls.Add(this.confirmDeleteCategoryCtrl);
			this.deleteCategoryPanel.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));

			forumsForm = new System.Web.UI.HtmlControls.HtmlForm();
			forumsForm.ID = "Form1";
			forumsForm.Method = "post";
			forumsForm.Controls.Add(new System.Web.UI.LiteralControl("\r\n\t\t\t"));
			forumsForm.Controls.Add(modifyCategoriesPanel);
			forumsForm.Controls.Add(modifyForumPanel);
			forumsForm.Controls.Add(listForumPanel);
			forumsForm.Controls.Add(deleteForumPanel);
			forumsForm.Controls.Add(deleteCategoryPanel);
			Template.Controls.Add(forumsForm);
			this.AddParsedSubObject(Template);
		}

	}
}
