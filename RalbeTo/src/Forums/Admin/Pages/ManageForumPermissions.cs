/*
 * Lists forum permissions and edits one, chosen by forum and role, by switching between a list and
 * an editor inside Form1. FrameworkInitialize only builds the tree through __BuildControlTree.
 * Handlers are attached in OnInit, which ASP.NET runs after FrameworkInitialize, so the controls
 * already exist by then. Selecting a row hides the list and shows the editor; Cancel or Updated
 * switch them back.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RalbeTo.Forums;
using RalbeTo.UI;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.Menu;

namespace RalbeTo.Forums.Admin.Pages
{
	[PageLink("~\\admin\\fp.aspx")]
	[MenuItem("Permissions", "Manage Forum Permissions", "44603e2e-ecfb-43a2-8905-1ddd220858bf", "ef59bd61-1269-44e9-b395-4d629c2c8054", 200, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "ManageForumPermissionsCallback")]
	internal class ManageForumPermissions : AdminPageBase 
	{	  
		private CreateEditForumPermission fpEdit;
			private ForumPermissionList fpList;
			private HtmlForm Form1;
			override protected void FrameworkInitialize() 
		{
			__BuildControlTree(this);
		}  
		protected override string[] RequirePermissions
		{
			get
			{
				return new string[]{"079b0ed7-2d07-4fd8-88b4-be93997fc1e9"};
			}
		}

		override protected void OnInit(EventArgs e)
			{
				InitializeComponent();
				base.OnInit(e);
			}
			
			
			/// <summary>
			/// Relies on fpList and fpEdit having been assigned by __BuildControlTree; it is called
			/// only from OnInit.
			/// </summary>
			private void InitializeComponent()
			{
				 fpList.Selected +=new ForumPermissionListSelectedEvent(fpList_Selected);
				 fpEdit.Cancel +=new EventHandler(fpEdit_Cancel);
				fpEdit.Updated +=new DataObjectEventHandler(fpEdit_Updated);
			}

			/// <summary>
			/// The editor receives both keys of the selected row, forum id and role id, before
			/// Initialize(CreateEditMode.Edit) runs.
			/// </summary>
			private void fpList_Selected(object sender, ForumPermissionListEventArgs e)
			{
				fpList.Visible = false;
				fpEdit.Visible = true;
				fpEdit.ForumID = e.ForumID;
				fpEdit.RoleID = e.RoleID;
				fpEdit.Initialize(CreateEditMode.Edit);
			}

			private void fpEdit_Cancel(object sender, EventArgs e)
			{
				fpList.Visible = true;
				fpEdit.Visible = false;			
			}

			private void fpEdit_Updated(object sender, DataObjectEventArg e)
			{
				fpList.Visible = true;
				fpEdit.Visible = false;			
			}
	
			internal override ActionDescription Description
			{
				get
				{
					if(fpEdit.Visible)
					{
						return new ActionDescription("Edit Forum Permission","Make changes to the forum permission");
					}
					else
					{
						return new ActionDescription("Forum Permissions","View forum permissions");
					}
				}
			}

			/// <summary>
			/// Returns an empty array rather than null, so callers get zero extra actions for this
			/// page.
			/// </summary>
			internal override RalbeTo.Menu.MenuDisplayEventArgs[] GetActions()
			{
				return new RalbeTo.Menu.MenuDisplayEventArgs[] {};
			}
	
			private Control __BuildControlfpList() {
				ForumPermissionList __ctrl;
				__ctrl = new ForumPermissionList();
				this.fpList = __ctrl;
				__ctrl.ID = "fpList";
			
				return __ctrl;
			}
			private Control __BuildControlfpEdit() {
				CreateEditForumPermission __ctrl;
				__ctrl = new CreateEditForumPermission();
				this.fpEdit = __ctrl;
				__ctrl.ID = "fpEdit";
				// The editor starts hidden, so a first request shows only the list.
				__ctrl.Visible = false;
			
				return __ctrl;
			}
			private Control __BuildControlForm1() {
				HtmlForm __ctrl;
				__ctrl = new HtmlForm();
				this.Form1 = __ctrl;
				__ctrl.ID = "Form1";
				__ctrl.Method = "post";
			
				IParserAccessor __parser = __ctrl;
				__parser.AddParsedSubObject(new LiteralControl("\r\n\t\t\t"));
				__BuildControlfpList();
				__parser.AddParsedSubObject(this.fpList);
				__parser.AddParsedSubObject(new LiteralControl("\r\n\t\t\t"));
				__BuildControlfpEdit();
				__parser.AddParsedSubObject(this.fpEdit);
				__parser.AddParsedSubObject(new LiteralControl("\r\n\t\t"));
		return __ctrl;
		}
		
		/// <summary>
		/// __ctrl is the page itself. Form1 goes into Template and Template into the page, the same
		/// nesting the other admin pages build.
		/// </summary>
		private void __BuildControlTree(Control __ctrl) {
			IParserAccessor __parser = __ctrl;
			__BuildControlForm1();
			((IParserAccessor)Template).AddParsedSubObject(Form1);
			__parser.AddParsedSubObject(Template);
		}
		
	}
}
