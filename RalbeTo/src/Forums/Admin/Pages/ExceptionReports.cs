/*
 * Lists exception reports by switching among three panels in one post form: the list, shown first;
 * a single report with a Go Back button; and a delete confirmation. Each Build method creates a
 * control, stores it in a field and adds it to its parent. Events are wired only after
 * BuildControlTree, because the fields are null until then. The list's Edit and Delete events swap
 * panel visibility, and the id to delete is kept in view state across the confirmation postback.
 * Yes, No and Go Back all redirect to this page's own URI, which starts again with the list.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using RalbeTo.Forums;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.UI;
using RalbeTo.Menu;
using System.Web.UI.WebControls;
using RalbeTo.Components;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\Exceptions.aspx")]
		[MenuItem("Exceptions", "View Exception Reports", "86743db2-2031-4c4c-8698-3ddc040e5137", "592d25cb-bb8b-49e3-9c86-c2406ef734da", 2000, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "ExceptionsCallback")]
		internal class ExceptionReports : AdminPageBase
		{
			private void BuildControlExceptionReportCtrl()
			{
				exceptionReportCtrl = new ExceptionReport();
				exceptionReportCtrl.ID = "exceptionReportCtrl"; 
			}
			
			private Panel viewExceptionReportPanel;
			private Panel listExceptionReportsPanel;
			private ExceptionList exceptionListCtrl;
			private ExceptionReport exceptionReportCtrl;
			private Panel deleteExceptionPanel;
			private ConfirmDelete confirmDeleteExceptionCtrl;
			private Button goBackBtn;
			HtmlForm pageForm;
			

			/// <summary>
			/// Starts hidden; the only handler that shows it is exceptionListCtrl_Delete.
			/// </summary>
			private Control BuildControldeleteExceptionPanel()
				{
				   
					// Create controls
					deleteExceptionPanel = new Panel();
deleteExceptionPanel.Visible=false;
deleteExceptionPanel.ID="deleteExceptionPanel";


					// Build Control Tree
					IParserAccessor ctrl1 = (IParserAccessor)deleteExceptionPanel;
					ctrl1.AddParsedSubObject(new LiteralControl("\r\n"));
BuildControlconfirmDeleteExceptionCtrl();
ctrl1.AddParsedSubObject(confirmDeleteExceptionCtrl);
ctrl1.AddParsedSubObject(new LiteralControl("\r\n\t\t\t"));

				// Return the parent control
				return deleteExceptionPanel;
				}
			private Control BuildControlconfirmDeleteExceptionCtrl()
			{
			   
				// Create controls
				confirmDeleteExceptionCtrl = new ConfirmDelete();
confirmDeleteExceptionCtrl.ID="confirmDeleteCategoryCtrl";
confirmDeleteExceptionCtrl.Text="Are you sure you want to delete this Exception?";
				// Return the parent control

			return confirmDeleteExceptionCtrl;
			}

			private Control BuildControlgoBackBtnCtrl()
			{
			   
				// Create controls
				goBackBtn = new Button();
goBackBtn.ID="goBackBtn";
goBackBtn.Text="Go Back";
// Going back skips page validation, so invalid input elsewhere cannot block the redirect.
goBackBtn.CausesValidation=false;
				// Return the parent control

			return goBackBtn;
			}
			/// <summary>
			/// Holds the report viewer and the Go Back button, centered by the paragraph literals.
			/// It stays hidden until an Edit event arrives from the list.
			/// </summary>
			private void BuildControlViewExceptionReportPanel()
			{
			   
				// Create controls
				viewExceptionReportPanel = new Panel();
viewExceptionReportPanel.ID="viewExceptionReportPanel";
viewExceptionReportPanel.Visible=false;

				IParserAccessor ctrl2 = (IParserAccessor)viewExceptionReportPanel;
BuildControlExceptionReportCtrl();
ctrl2.AddParsedSubObject(exceptionReportCtrl);
BuildControlgoBackBtnCtrl();
ctrl2.AddParsedSubObject(new LiteralControl("<p style=\"text-align:center\">"));
ctrl2.AddParsedSubObject(goBackBtn);
ctrl2.AddParsedSubObject(new LiteralControl("</p>"));

			}

			private void BuildControlExceptionListCtrl()
			{
			   
				// Create controls  
				exceptionListCtrl = new ExceptionList();
exceptionListCtrl.ID="exceptionListCtrl";

			}
			
			/// <summary>
			/// Visible from the start, so a plain request shows only the list.
			/// </summary>
			private void BuildControlListExceptionReportsPanel()
			{
			   
				// Create controls
				listExceptionReportsPanel = new Panel();
listExceptionReportsPanel.ID="listExceptionReportsPanel";
listExceptionReportsPanel.Visible=true;

				IParserAccessor ctrl3 = (IParserAccessor)listExceptionReportsPanel;
BuildControlExceptionListCtrl();
ctrl3.AddParsedSubObject(exceptionListCtrl);

			}
			
			private void BuildControlPageForm()
			{
			   
				// Create controls
				pageForm = new HtmlForm();
pageForm.ID="pageForm";
pageForm.Method="post";

				IParserAccessor ctrl4 = pageForm;
BuildControlViewExceptionReportPanel();
ctrl4.AddParsedSubObject(viewExceptionReportPanel);
BuildControlListExceptionReportsPanel();
ctrl4.AddParsedSubObject(listExceptionReportsPanel);
BuildControldeleteExceptionPanel();
ctrl4.AddParsedSubObject(deleteExceptionPanel);

			}
			
			private void BuildControlTree()
			{
				IParserAccessor ctrl5 = Template;
BuildControlPageForm();
ctrl5.AddParsedSubObject(pageForm);
this.AddParsedSubObject(Template);
			}
			
			/// <summary>
			/// Events are attached after BuildControlTree because each control they are attached to
			/// is assigned inside it.
			/// </summary>
			override protected void FrameworkInitialize() 
			{
				BuildControlTree();
exceptionListCtrl.Edit +=new EditDeleteListEventHandler(exceptionListCtrl_Edit);
exceptionListCtrl.Delete += new EditDeleteListEventHandler(exceptionListCtrl_Delete);

confirmDeleteExceptionCtrl.Yes += new EventHandler(confirmDeleteExceptionCtrl_Yes);
confirmDeleteExceptionCtrl.No += new EventHandler(confirmDeleteExceptionCtrl_No);

goBackBtn.Click +=new EventHandler(goBackBtn_Click);

			}

			protected override string[] RequirePermissions
			{
				get
				{
					return new string[]{"9c3adac9-bf25-4fcd-bea6-6eeb6ca3a927"};
				}
			}
			
			/// <summary>
			/// Checks the view panel first, then the delete panel, and otherwise uses the list
			/// title. For example, after an Edit event the title is "View Exception Report".
			/// </summary>
			internal override ActionDescription Description
			{
				get
				{
					if(viewExceptionReportPanel.Visible)
					{
						return new ActionDescription("View Exception Report","View exception report.");
					}
					else if(deleteExceptionPanel.Visible)
					{
						return new ActionDescription("Delete Exception Report","Confirm delete of the exception report.");
					}
					else
					{
						return new ActionDescription("Exceptions","View exception reports");
					}
				}
			}
			
			/// <summary>
			/// Shows the report viewer instead of the list and passes the chosen row's id, cast to
			/// int, to the viewer.
			/// </summary>
			private void exceptionListCtrl_Edit(object sender, EditDeleteListEventArgs e)
			{
				viewExceptionReportPanel.Visible = true;
				listExceptionReportsPanel.Visible=false;
				exceptionReportCtrl.ExceptionID = (int)e.ID;
			}

			/// <summary>
			/// Only records the id and shows the confirmation; nothing is deleted until the Yes
			/// postback.
			/// </summary>
			private void exceptionListCtrl_Delete(object sender, EditDeleteListEventArgs e)
			{
				ExceptionID = (int)e.ID;
				deleteExceptionPanel.Visible = true;
				listExceptionReportsPanel.Visible=false;
			}

			/// <summary>
			/// Convert.ToInt32 turns a missing entry (null) into 0. For example, Delete on row 42
			/// stores 42, and the later Yes postback reads 42 back.
			/// </summary>
			private int ExceptionID
			{
				get {return Convert.ToInt32(ViewState["ExceptionID"]);}
				set {ViewState["ExceptionID"] = value;}
			}
			
			/// <summary>
			/// Deletes the stored id, then redirects with endResponse true. This ends the request,
			/// so the rest of the page lifecycle does not run.
			/// </summary>
			private void confirmDeleteExceptionCtrl_Yes(object sender, EventArgs e)
			{
				ExceptionTracker.Delete(ExceptionID);

				Response.Redirect(GetPageUri(typeof(ExceptionReports)),true);
			}
				
			/// <summary>
			/// Nothing is deleted here; the redirect reloads the page in its list state.
			/// </summary>
			private void confirmDeleteExceptionCtrl_No(object sender, EventArgs e)
			{
				Response.Redirect(GetPageUri(typeof(ExceptionReports)),true);			
			}
	

			private void goBackBtn_Click(object sender, EventArgs e)
			{
				Response.Redirect(GetPageUri(typeof(ExceptionReports)),true);
			}
		}
}
