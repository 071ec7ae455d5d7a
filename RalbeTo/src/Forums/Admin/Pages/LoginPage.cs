/*
 * Admin login page that hosts the shared Login control in a post form. A non-postback request
 * whose action value is "logout" signs the current user out. Only users with
 * SiteAdministratorPermission may sign in. After a successful sign-in, the page redirects to the
 * request's redirect value, or to ControlPanelHome if there is none.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.Forums;
using RalbeTo.Forums.UI;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo;
using RalbeTo.Core;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\login.aspx")]
		public class LoginPage : AdminPageBase
		{
			private Login loginCtrl;
			HtmlForm pageForm;
	
			override protected void FrameworkInitialize() 
			{
				pageForm = new HtmlForm();
				pageForm.ID = "pageForm";
				pageForm.Method = "post";
				
				loginCtrl = new Login();
				((IParserAccessor)pageForm).AddParsedSubObject(loginCtrl);

				((IParserAccessor)Template).AddParsedSubObject(pageForm); 
				this.AddParsedSubObject(Template);
				
				Load += new EventHandler(LoadHandler);
				
				loginCtrl.LoginSucceeded += new EventHandler(loginCtrl_LoginSucceeded);
				loginCtrl.ValidateLogin +=new ValidateLoginEventHandler(loginCtrl_ValidateLogin);
			}
			
			/// <summary>
			/// Request["action"] looks in the query string, form, cookies and server variables.
			/// Postbacks never sign out.
			/// </summary>
			private void LoadHandler(object sender, EventArgs e)
			{
				if(!IsPostBack && Request["action"] == "logout")
				{
					RalbeTo.Context.SignOut();
				}
			}

			internal override ActionDescription Description
			{
				get{return new ActionDescription("Login","Enter your username and password below:");}
			}

			private void loginCtrl_LoginSucceeded(object sender, EventArgs e)
			{
				Response.Redirect(Request["redirect"] != null ? Request["redirect"] : GetPageUri(typeof(ControlPanelHome)),true);
			}
			
			/// <summary>
			/// Runs before Login signs in. An added invalid component makes Login return before
			/// SignIn, because it checks AreComponentsValid. Any exception here gets the same
			/// message as a missing permission.
			/// </summary>
			private void loginCtrl_ValidateLogin(object sender, ValidateLoginEventArgs e)
			{
				try
				{
					RalbeTo.Security.User user = RalbeTo.Security.User.LoadUser(e.Username, e.Password);

					if(!user.HasPermission(SiteAdministratorPermission))
					{
						//This is not a site administrator
						RalbeTo.Context.Current.AddInvalidComponent(new DummyCom("Only users with the site adminstration permission can access the control panel."));
					}

				}
				catch 
				{
					RalbeTo.Context.Current.AddInvalidComponent(new DummyCom("Only users with the site adminstration permission can access the control panel."));
				}
			}

			/// <summary>
			/// Invalid component whose only job is to carry the given message as a broken rule,
			/// like Login's LoginFailure.
			/// </summary>
			private class DummyCom : ComponentBase
			{
				public DummyCom(string error)
				{
					BrokenRules.Assert("XXXX",error,true);
				}
			}
		}
}
