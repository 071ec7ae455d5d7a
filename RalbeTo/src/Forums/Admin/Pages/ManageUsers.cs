/*
 * Serves an admin page that lists, creates, edits and deletes users by switching between three
 * panels according to the "action" query-string value. FrameworkInitialize builds the control tree
 * first. OnInit then wires the child controls' events, and LoadHandler picks the state and shows
 * the matching panel on every request. Each child event ends the request with a redirect, either
 * back to the plain list or to a URL carrying action and id, so the next request rebuilds the
 * state from the query string alone.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.Menu;
using RalbeTo.UI;

namespace RalbeTo.Forums.Admin.Pages
{
	/// <summary>
	///		Admin page for listing, creating, editing and deleting users.
	/// </summary>
	[RalbeTo.UI.PageLink( "~\\admin\\ManageUsers.aspx" )]
	[RalbeTo.Menu.MenuItemAttribute( "Users" , "Manage Users" , "043438c2-4dfb-404d-a97c-2254eadc7c52" , "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f" , 100 , DisplayCallbackType = typeof( AdminMenuHandler ) , DisplayCallbackName = "ManageUsersCallback" )]
	internal class ManageUsers : RalbeTo.UI.AdminPageBase
	{
		/// <summary>
		/// Page modes, chosen in LoadHandler from the "action" value; any unknown or missing value
		/// falls back to List.
		/// </summary>
		protected enum States
		{
			List = 0,
			Create = 1,
			Edit = 2,
			Delete = 3
		}

		/// <summary>
		/// Only one of the three panels is visible per request; LoadHandler sets their Visible
		/// flags from PageState.
		/// </summary>
		private System.Web.UI.WebControls.Panel listUserPanel;
		private System.Web.UI.WebControls.Panel modifyUserPanel;
		private System.Web.UI.WebControls.Panel deleteUserPanel;
		private HtmlForm Form1;
		private UserList uedlCtrl;
		private ConfirmDelete confirmDeleteCategoryCtrl;
		protected CreateEditUser userEditControl;

		/// <summary>
		/// Stays List until LoadHandler runs, so anything that reads Description earlier in the
		/// request gets the list text.
		/// </summary>
		private States _state = States.List;

		public ManageUsers()
		{
		}

		/// <summary>
		/// Supplies one menu action whose link adds action=create, which LoadHandler turns into the
		/// Create state.
		/// </summary>
		internal override MenuDisplayEventArgs[] GetActions()
		{
			MenuDisplayEventArgs[] actions = new MenuDisplayEventArgs[ 1 ];
			actions[ 0 ] = new MenuDisplayEventArgs( "Create New" , "" , string.Format( "{0}?action=create" , PageBase.GetPageUri( typeof( ManageUsers ) ) ) , true );
			return actions;
		}

		protected override string[] RequirePermissions
		{
			get
			{
				// Builds a new array on every read, holding a single permission identifier.
				return new string[] { "c78cd181-acab-4938-82ac-a8bd2134b7fa" };
			}
		}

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

		internal override ActionDescription Description
		{
			get
			{
				// The default branch is reached only by a value outside the four named states.
				switch( PageState )
				{
					case States.Edit:
						return new ActionDescription( "Edit User" , "Make changes to user" );
					case States.Create:
						return new ActionDescription( "Create User" , "Enter information to create a new user" );
					case States.Delete:
						return new ActionDescription( "Delete User" , "Confirm user delete" );
					case States.List:
						return new ActionDescription( "Users" , "View users" );
					default:
						return base.Description;
				}
			}
		}

		private void LoadHandler( object sender , EventArgs e )
		{
			// The state comes from the query string on postbacks too, so a posted form keeps the
			// mode its URL named.
			switch( Request[ "action" ] )
			{
				case "create":
					PageState = States.Create;
					break;
				case "edit":
					PageState = States.Edit;
					break;
				case "delete":
					PageState = States.Delete;
					break;
				default:
					PageState = States.List;
					break;
			}

			// The editor is initialized only on the first GET, so a postback does not overwrite
			// the values the user typed. For example, "?action=edit&id=7" calls Initialize(Edit,
			// 7). Convert.ToInt32 turns a missing id into 0 and throws on non-numeric text.
			if( ! this.Page.IsPostBack )
			{
				if( PageState == States.Create )
					userEditControl.Initialize( CreateEditMode.Create );
				else if( PageState == States.Edit )
					userEditControl.Initialize( CreateEditMode.Edit , Convert.ToInt32( Request[ "id" ] ) );
			}

			modifyUserPanel.Visible = PageState == States.Edit || PageState == States.Create;
			listUserPanel.Visible = PageState == States.List;
			deleteUserPanel.Visible = PageState == States.Delete;
		}

		#region Web Form Designer generated code
		/// <summary>
		/// FrameworkInitialize has already created the child controls, so InitializeComponent can
		/// attach handlers before base.OnInit raises Init.
		/// </summary>
		protected override void OnInit( EventArgs e )
		{
			InitializeComponent();
			base.OnInit( e );
		}

		/// <summary>
		/// Every field used here is assigned in BuildControlTree, so that method must run before
		/// this one.
		/// </summary>
		private void InitializeComponent()
		{
			userEditControl.Cancel += new EventHandler( userEditControl_Cancel );
			userEditControl.Updated += new DataObjectEventHandler( userEditControl_Updated );
			userEditControl.Inserted += new DataObjectEventHandler( userEditControl_Inserted );
			confirmDeleteCategoryCtrl.Yes += new EventHandler( confirmDeleteCategoryCtrl_Yes );
			confirmDeleteCategoryCtrl.No += new EventHandler( confirmDeleteCategoryCtrl_No );
			uedlCtrl.Delete += new EditDeleteListEventHandler( uedlCtrl_Delete );
			uedlCtrl.Edit += new EditDeleteListEventHandler( uedlCtrl_Edit );
			this.Load += new EventHandler( LoadHandler );
		}
		#endregion

		#region Event Handlers
		private void userEditControl_Cancel( object sender , EventArgs e )
		{
			// Passing true ends the current request, so no later page code runs after the
			// redirect.
			Response.Redirect( PageBase.GetPageUri( typeof( ManageUsers ) ) , true );
		}

		private void userEditControl_Inserted( object sender , DataObjectEventArg e )
		{
			Response.Redirect( PageBase.GetPageUri( typeof( ManageUsers ) ) , true );
		}

		private void userEditControl_Updated( object sender , DataObjectEventArg e )
		{
			Response.Redirect( PageBase.GetPageUri( typeof( ManageUsers ) ) , true );
		}

		private void confirmDeleteCategoryCtrl_Yes( object sender , EventArgs e )
		{
			// The id comes from the same query string that selected the Delete state.
			RalbeTo.Security.User.Delete( Convert.ToInt32( Request[ "id" ] ) );
			Response.Redirect( PageBase.GetPageUri( typeof( ManageUsers ) ) , true );
		}

		private void confirmDeleteCategoryCtrl_No( object sender , EventArgs e )
		{
			Response.Redirect( PageBase.GetPageUri( typeof( ManageUsers ) ) , true );
		}

		private void uedlCtrl_Edit( object sender , EditDeleteListEventArgs e )
		{
			// The id is written into the query string, where LoadHandler and the delete handler
			// read it back on the next request.
			Response.Redirect( string.Format( "{0}?action=edit&id={1}" , PageBase.GetPageUri( typeof( ManageUsers ) ) , ( int ) e.ID ) , true );
		}

		private void uedlCtrl_Delete( object sender , EditDeleteListEventArgs e )
		{
			Response.Redirect( string.Format( "{0}?action=delete&id={1}" , PageBase.GetPageUri( typeof( ManageUsers ) ) , ( int ) e.ID ) , true );
		}
		#endregion

		#region Control Tree
		/// <summary>
		/// Builds the panels into Template and then adds Template to the page, so the tree exists
		/// before OnInit wires events.
		/// </summary>
		protected override void FrameworkInitialize()
		{
			BuildControlTree( Template );
			this.AddParsedSubObject( Template );
		}

		private void BuildControlTree( Control container )
		{
			//edit/create panel
			userEditControl = new CreateEditUser();
			modifyUserPanel = new System.Web.UI.WebControls.Panel();
			IParserAccessor modifyParser = modifyUserPanel;
			// The literal whitespace controls only reproduce the markup layout around each panel's
			// child.
			modifyParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t\t" ) );
			modifyParser.AddParsedSubObject( userEditControl );
			modifyParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );

			//list panel
			uedlCtrl = new UserList();
			uedlCtrl.ID = "uedlCtrl";
			listUserPanel = new System.Web.UI.WebControls.Panel();
			listUserPanel.ID = "listUserPanel";
			IParserAccessor listParser = listUserPanel;
			listParser.AddParsedSubObject( uedlCtrl );
			listParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );

			//delete panel
			confirmDeleteCategoryCtrl = new ConfirmDelete();
			confirmDeleteCategoryCtrl.ID = "confirmDeleteCategoryCtrl";
			confirmDeleteCategoryCtrl.Text = "Are you sure you want to delete this user?";
			deleteUserPanel = new System.Web.UI.WebControls.Panel();
			deleteUserPanel.ID = "deleteUserPanel";
			IParserAccessor deleteParser = deleteUserPanel;
			deleteParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t\t" ) );
			deleteParser.AddParsedSubObject( confirmDeleteCategoryCtrl );
			deleteParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );

			//form
			Form1 = new HtmlForm();
			Form1.ID = "Form1";
			Form1.Method = "post";
			IParserAccessor formParser = Form1;
			formParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );
			formParser.AddParsedSubObject( modifyUserPanel );
			formParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );
			formParser.AddParsedSubObject( listUserPanel );
			formParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t\t" ) );
			formParser.AddParsedSubObject( deleteUserPanel );
			formParser.AddParsedSubObject( new LiteralControl( "\r\n\t\t" ) );

			IParserAccessor containerParser = container;
			// Form1 is attached last, after all three panels are inside it.
			containerParser.AddParsedSubObject( Form1 );
		}
		#endregion
	}
}
