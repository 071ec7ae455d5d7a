/*
 * Lists forum email templates and edits one at a time by toggling two panels in a post form. The
 * list is visible at first and the editor panel is hidden. An Edit event from the list hides the
 * list, shows the editor, and initializes the editor in edit mode with the row's id. Cancel or
 * Updated from the editor reverse the toggle on the same request. Build methods create controls
 * into fields, and FrameworkInitialize attaches events only after BuildControlTree has filled
 * them.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.Forums;
using RalbeTo.UI;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.Menu;
using System.Web.UI.WebControls;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\emailtemplates.aspx")]
		[MenuItem("Email Templates", "Edit Forum Email Templates", "4cbbac95-534d-4321-ba7a-756849d9cff8", "ef59bd61-1269-44e9-b395-4d629c2c8054", 2000, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "ManageForumEmails")]
		internal class ManageForumEmails : AdminPageBase
		{
			private void BuildControlEditFormEmailCtrl()
			{
				editFormEmailCtrl = new EditForumEmail();
				editFormEmailCtrl.ID = "editFormEmailCtrl"; 
			}
			
			private Panel modifyForumEmailsPanel;
			private Panel listForumEmailsPanel;
			private ForumEmailList forumEmailListCtrl;
			private EditForumEmail editFormEmailCtrl;
			HtmlForm pageForm;

			/// <summary>
			/// Hidden until forumEmailListCtrl_Edit shows it, so a first request renders only the
			/// list.
			/// </summary>
			private void BuildControlModifyForumEmailsPanel()
			{
			   
				// Create controls
				modifyForumEmailsPanel = new Panel();
modifyForumEmailsPanel.ID="modifyForumEmailsPanel";
modifyForumEmailsPanel.Visible=false;

				IParserAccessor ctrl1 = (IParserAccessor)modifyForumEmailsPanel;
BuildControlEditFormEmailCtrl();
ctrl1.AddParsedSubObject(editFormEmailCtrl);

			}

			private void BuildControlForumEmailListCtrl()
			{
			   
				// Create controls  
				forumEmailListCtrl = new ForumEmailList();
forumEmailListCtrl.ID="forumEmailListCtrl";

			}
			
			private void BuildControlListForumEmailsPanel()
			{
			   
				// Create controls
				listForumEmailsPanel = new Panel();
listForumEmailsPanel.ID="listForumEmailsPanel";
listForumEmailsPanel.Visible=true;

				IParserAccessor ctrl6 = (IParserAccessor)listForumEmailsPanel;
BuildControlForumEmailListCtrl();
ctrl6.AddParsedSubObject(forumEmailListCtrl);

			}
			
			private void BuildControlPageForm()
			{
			   
				// Create controls
				pageForm = new HtmlForm();
pageForm.ID="pageForm";
pageForm.Method="post";

				IParserAccessor ctrl7 = pageForm;
BuildControlModifyForumEmailsPanel();
ctrl7.AddParsedSubObject(modifyForumEmailsPanel);
BuildControlListForumEmailsPanel();
ctrl7.AddParsedSubObject(listForumEmailsPanel);

			}
			
			private void BuildControlTree()
			{
				IParserAccessor ctrl8 = Template;
BuildControlPageForm();
ctrl8.AddParsedSubObject(pageForm);
this.AddParsedSubObject(Template);
			}
			
			/// <summary>
			/// Events are attached after BuildControlTree; doing it earlier would hit null fields.
			/// </summary>
			override protected void FrameworkInitialize() 
			{
				BuildControlTree();
editFormEmailCtrl.Cancel +=new EventHandler(editFormEmailCtrl_Cancel);
editFormEmailCtrl.Updated +=new DataObjectEventHandler(editFormEmailCtrl_Updated);
forumEmailListCtrl.Edit +=new EditDeleteListEventHandler(forumEmailListCtrl_Edit);

			}

			protected override string[] RequirePermissions
			{
				get
				{
					return new string[]{"f8a94e9e-757b-4b59-a306-9012778e5a2d"};
				}
			}
			
			/// <summary>
			/// The title follows the editor panel's visibility. After an Edit event it reads "Edit
			/// Email Template"; after Cancel or Updated it reads "Email Templates" again.
			/// </summary>
			internal override ActionDescription Description
			{
				get
				{
					if(modifyForumEmailsPanel.Visible)
					{
						return new ActionDescription("Edit Email Template","Make changes to the forum email template.");
					}
					else
					{
						return new ActionDescription("Email Templates","View forum email templates");
					}
				}
			}
			
			/// <summary>
			/// Cancel and Updated return to the list the same way. No redirect is made, so the list
			/// control keeps this request's state.
			/// </summary>
			private void editFormEmailCtrl_Cancel(object sender, EventArgs e)
			{
				modifyForumEmailsPanel.Visible = false;
				listForumEmailsPanel.Visible=true;
			}

			private void editFormEmailCtrl_Updated(object sender, DataObjectEventArg e)
			{
				modifyForumEmailsPanel.Visible = false;
				listForumEmailsPanel.Visible=true;
			}
			
			/// <summary>
			/// The panels switch first. Then the editor is initialized with CreateEditMode.Edit and
			/// the row's id, cast to int.
			/// </summary>
			private void forumEmailListCtrl_Edit(object sender, EditDeleteListEventArgs e)
			{
				modifyForumEmailsPanel.Visible = true;
				listForumEmailsPanel.Visible=false;
				editFormEmailCtrl.Initialize(CreateEditMode.Edit,(int)e.ID);
			}
		}
}
