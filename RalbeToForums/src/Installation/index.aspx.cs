/*
 * Runs a multi-step web installation wizard that steps through welcome, license, database
 * connection, database choice, forum options and confirmation, then runs the deployment. The
 * current step lives in ViewState through the State property, and each step has its own panel;
 * UpdatePanelState shows that panel and the matching buttons. The Next and Previous handlers move
 * State and then refresh the panels. Each custom validator checks its fields only when State is
 * its own step and passes otherwise, so Page.IsValid reflects just the current step. At the
 * confirm step the collected inputs become a ForumsDeploymentContext, and the outcome is shown on
 * either the completed page or the error page.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo.Forums;
using RalbeTo.Forums.Admin.Pages;
using RalbeTo.Forums.Deployment;
using RalbeTo.Licensing;

namespace RalbeTo.Forums.Installation
{
	public class index : System.Web.UI.Page
	{
		/// <summary>
		/// Steps in display order. ErrorPage is reached only when the deployment throws.
		/// </summary>
		private enum PageState
		{
			WelcomePage,
			LicensePage,
			DBConnectionPage,
			DBOptionsPage,
			InstallationOptionsPage,
			ConfirmInstallationPage,
			InstallationCompletedPage,
			ErrorPage
		}
		protected Button previousBtn;
		protected Button nextBtn;
		protected Panel licensePanel;
		protected Panel dbConnectionPanel;
		protected Panel optionsPanel;
		protected Panel errorPanel;
		protected Panel dbOptionsPanel;
		protected Panel confirmInstallationPanel;
		protected Panel completedPanel;
		protected Label mustAgreeToLicenseLbl;
		protected CustomValidator agreeValidator;
		protected CheckBox agreeCheckBox;
		protected Label connectionErrorLbl;
		protected CustomValidator connectionValidator;
		protected RadioButtonList dbConnectionTypeCtrl;
		protected TextBox sqlUsernameCtrl, sqlPasswordCtrl;
		protected TextBox dbConnectionServerCtrl;
		protected Panel welcomePanel;
		protected Label dbOptionsErrorLbl;
		protected CustomValidator dbOptionsValidator;
		protected Literal connectionErrorTextLiteral;
		protected DropDownList dbDatabaseCtrl;
		protected TextBox tablePrefixCtrl;
		protected Label optionsErrorLbl;
		protected CustomValidator optionsValidator;
		protected TextBox licenseKeyCtrl;
		protected Literal dbOptionsErrorTextLiteral;
		protected LinkButton getDemoKeyBtn;
		protected TextBox rootUsernameCtrl, rootPasswordCtrl, rootEmailCtrl;
		protected TextBox guestUsernameCtrl;
		protected CheckBox installBannedWords;
		protected Label dbServerLbl, dbAuthenticationLbl, dbDatabaseLbl, dbTablePrefixLbl;
		protected Label licenseKeyLbl, rootUsernameLbl, rootPasswordLbl, rootEmailLbl;
		protected Label guestUsernameLbl, installBannedWordsLbl;
		protected Label installationErrorLbl;
		protected Literal optionsErrorTextLiteral;
		protected Label finalConnectionStringLbl;
		protected HyperLink controlPanelLink;
		protected Label finalDBTableKeyLbl;
		protected Panel finalDBTableKeyPanel;
		protected Label finalWebConfigFileLocationLbl;
		protected Literal installationErrorTextLiteral;
	

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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
			this.agreeValidator.ServerValidate += new ServerValidateEventHandler(this.agreeValidator_ServerValidate);
			this.connectionValidator.ServerValidate += new ServerValidateEventHandler(this.connectionValidator_ServerValidate);
			this.dbOptionsValidator.ServerValidate += new System.Web.UI.WebControls.ServerValidateEventHandler(this.dbOptionsValidator_ServerValidate);
			this.optionsValidator.ServerValidate += new ServerValidateEventHandler(this.optionsValidator_ServerValidate);
			this.getDemoKeyBtn.Click +=new EventHandler(getDemoKeyBtn_Click);
			this.previousBtn.Click += new EventHandler(this.previousBtn_Click);
			this.nextBtn.Click += new EventHandler(this.nextBtn_Click);
			this.Load += new EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Load runs before the postback click handlers, so this first shows the panels for the
		/// incoming State. A click handler that changes State redraws them afterwards.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// A configured DB connection means the forums are already installed, so the response
			// ends here and the wizard is never shown.
			if (Settings.Current.DBConnection != null)
			{
				Response.Write("RalbeTo Forums has already been installed. To re-install remove the \"DB:RalbeTo.Forums\" key from appSettings in the web.config file.");
				Response.End();
			}

			UpdatePanelState();
		}

		/// <summary>
		/// Fills the database dropdown from the server chosen on the connection step. It connects
		/// without an initial catalog, switches to master, lists every database except the four
		/// system ones, and sorts them by name. An exception or an empty list is shown as the
		/// database options error. It is called when leaving the connection step, after
		/// connectionValidator has already opened a connection once.
		/// </summary>
		private void BuildDBOptionsDetails()
		{
			dbDatabaseCtrl.Items.Clear();

			try
			{
				using (SqlConnection conn = new SqlConnection(GetConnectionString()))
				{
					conn.Open();
					conn.ChangeDatabase("master");

					using (SqlCommand cmd = conn.CreateCommand())
					{
						cmd.CommandText = "select name from master..sysdatabases order by name asc";
						using (SqlDataReader reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								string tmpStr = reader.GetString(0);
								if (tmpStr != null)
								{
									switch (tmpStr)
									{
										case "master":
										case "msdb":
										case "tempdb":
										case "model":
											break;
										default:
											dbDatabaseCtrl.Items.Add(tmpStr);
											break;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The message is HTML-encoded because the error literal renders its text as
				// markup.
				SetDbOptionsError(HttpUtility.HtmlEncode(ex.Message));
				return;
			}

			// Reached only when the query itself succeeded, so an empty list means only system
			// databases exist.
			if (dbDatabaseCtrl.Items.Count == 0)
				SetDbOptionsError("Cannot find any databases.");
		}

		


		/// <summary>
		/// Copies the trimmed inputs into the confirmation labels. It trims the same way
		/// BuildForumsDeploymentContext does, so the summary matches what is actually deployed. An
		/// authentication choice other than "Win" or "Sql" throws.
		/// </summary>
		private void BuildConfirmInstallationOptions()
		{
			dbServerLbl.Text = dbConnectionServerCtrl.Text.Trim();
			if (dbConnectionTypeCtrl.SelectedValue == "Win")
				dbAuthenticationLbl.Text = "Windows Authentication";
			else if (dbConnectionTypeCtrl.SelectedValue == "Sql")
				dbAuthenticationLbl.Text = String.Format("SQL Authentication (Username: {0}, Password: {1})", sqlUsernameCtrl.Text.Trim(), sqlPasswordCtrl.Text.Trim());
			else
				throw new Exception("Unexpected error");

			dbDatabaseLbl.Text = dbDatabaseCtrl.SelectedValue.Trim();

			if (tablePrefixCtrl.Text.Trim() != String.Empty)
				dbTablePrefixLbl.Text = tablePrefixCtrl.Text.Trim();
			else
				dbTablePrefixLbl.Text = "None";

			licenseKeyLbl.Text = licenseKeyCtrl.Text.Trim();
			rootUsernameLbl.Text = rootUsernameCtrl.Text.Trim();
			rootPasswordLbl.Text = rootPasswordCtrl.Text.Trim();
			rootEmailLbl.Text = rootEmailCtrl.Text.Trim();
			guestUsernameLbl.Text = guestUsernameCtrl.Text.Trim();
			installBannedWordsLbl.Text = (installBannedWords.Checked ? "Yes" : "No");
		}

		private void BuildErrorPage(Exception error)
		{
			installationErrorLbl.Visible = true;
			installationErrorTextLiteral.Text = HttpUtility.HtmlEncode(error.Message);
		}

		/// <summary>
		/// Shows the values the admin must put into web.config. With prefix "rt_", the table key
		/// label reads value="rt_{0}", because the doubled braces emit a literal {0}. That panel is
		/// shown only when a prefix was given.
		/// </summary>
		private void BuildInstallationCompletePage()
		{
			controlPanelLink.NavigateUrl = PageBase.GetPageUri(typeof(LoginPage));
			// Uses the connection string that includes the chosen database, the same one given to
			// the deployment.
			finalConnectionStringLbl.Text = String.Format("value=\"{0}\"", HttpUtility.HtmlEncode(GetDBConnectionString().Trim()));
			if (tablePrefixCtrl.Text.Trim() != String.Empty)
			{
				finalDBTableKeyPanel.Visible = true;
				finalDBTableKeyLbl.Text = String.Format("value=\"{0}{{0}}\"", HttpUtility.HtmlEncode(tablePrefixCtrl.Text.Trim()));
			}
			finalWebConfigFileLocationLbl.Text = String.Format("&nbsp;(<em>{0}</em>)&nbsp;", Globals.PathHelper("~\\web.config"));
		}

		private ForumsDeploymentContext BuildForumsDeploymentContext()
		{
			ForumsDeploymentContext returnVal = new ForumsDeploymentContext();
			// An empty prefix gives "{0}" and prefix "rt_" gives "rt_{0}". The {0} slot is kept so
			// a table name can be formatted into it.
			returnVal.DBTableFormat = tablePrefixCtrl.Text.Trim() + "{0}";
			returnVal.DBConnection = GetDBConnectionString();
			returnVal.LicenseKey = licenseKeyCtrl.Text.Trim();
			returnVal.RootUsername = rootUsernameCtrl.Text.Trim();
			returnVal.RootPassword = rootPasswordCtrl.Text.Trim();
			returnVal.RootEmail = rootEmailCtrl.Text.Trim();
			returnVal.GuestUsername = guestUsernameCtrl.Text.Trim();
			returnVal.InstallDefaultBannedWords = installBannedWords.Checked;

			return returnVal;
		}

		/// <summary>
		/// The completed page is built only after Execute returns without throwing. Any exception
		/// sends the wizard to the error page, whose Previous button returns to the confirm step so
		/// the install can be retried.
		/// </summary>
		private void ExecuteInstallationCode()
		{
			ForumsDeploymentContext context = BuildForumsDeploymentContext();
			ForumsDeployment deployment = new ForumsDeployment();
			try
			{
				deployment.Execute(context);
				BuildInstallationCompletePage();
				State = index.PageState.InstallationCompletedPage;
			}
			catch (Exception ex)
			{
				BuildErrorPage(ex);
				State = index.PageState.ErrorPage;
			}
		}

		/// <summary>
		/// Both methods read State, so this must be called after any State change to keep panels
		/// and buttons in step.
		/// </summary>
		private void UpdatePanelState()
		{
			SetButtonsVisiblity();
			SetPanelsVisiblity();
		}

		/// <summary>
		/// Everything is hidden first, so exactly one panel is visible for any known state.
		/// </summary>
		private void SetPanelsVisiblity()
		{
			welcomePanel.Visible = false;
            
			licensePanel.Visible = false;
			dbConnectionPanel.Visible = false;
			dbOptionsPanel.Visible = false;
			optionsPanel.Visible = false;
			confirmInstallationPanel.Visible = false;
			completedPanel.Visible = false;
			errorPanel.Visible = false;

			switch (State)
			{
				case PageState.WelcomePage:
					welcomePanel.Visible = true;
					break;
				case PageState.LicensePage:
					licensePanel.Visible = true;
					break;
				case PageState.DBConnectionPage:
					dbConnectionPanel.Visible = true;
					break;
				case PageState.DBOptionsPage:
					dbOptionsPanel.Visible = true;
					break;
				case PageState.InstallationOptionsPage:
					optionsPanel.Visible = true;
					break;
				case PageState.ConfirmInstallationPage:
					confirmInstallationPanel.Visible = true;
					break;
				case PageState.InstallationCompletedPage:
					completedPanel.Visible = true;
					break;
				case PageState.ErrorPage:
					errorPanel.Visible = true;
					break;
			}
		}

		/// <summary>
		/// The welcome step has no Previous button and the completed step has no buttons at all, so
		/// neither can be left. The error step offers only Previous.
		/// </summary>
		private void SetButtonsVisiblity()
		{
			switch (State)
			{
				case index.PageState.WelcomePage:
					previousBtn.Visible = false;
					nextBtn.Visible = true;
					break;
				case index.PageState.LicensePage:
				case index.PageState.DBConnectionPage:
				case index.PageState.DBOptionsPage:
				case index.PageState.InstallationOptionsPage:
				case index.PageState.ConfirmInstallationPage:
					previousBtn.Visible = nextBtn.Visible = true;
					break;
				case index.PageState.ErrorPage:
					previousBtn.Visible = true;
					nextBtn.Visible = false;
					break;
				case index.PageState.InstallationCompletedPage:
					previousBtn.Visible = false;
					nextBtn.Visible = false;
					break;
				default:
					throw new Exception("Unexpected error");
			}
		}

		/// <summary>
		/// Welcome and Completed have no visible Previous button, so reaching the default branch
		/// throws.
		/// </summary>
		private void previousBtn_Click(object sender, System.EventArgs e)
		{
			switch (State)
			{
				case index.PageState.ErrorPage:
					State = index.PageState.ConfirmInstallationPage;
					break;
				case index.PageState.LicensePage:
					State = index.PageState.WelcomePage;
					break;
				case index.PageState.DBConnectionPage:
					State = index.PageState.LicensePage;
					break;
				case index.PageState.DBOptionsPage:
					State = index.PageState.DBConnectionPage;
					break;
				case index.PageState.InstallationOptionsPage:
					State = index.PageState.DBOptionsPage;
					break;
				case index.PageState.ConfirmInstallationPage:
					State = index.PageState.InstallationOptionsPage;
					break;
				default:
					throw new Exception("Unexpected error");
			}

			UpdatePanelState();
		}

		private void nextBtn_Click(object sender, System.EventArgs e)
		{
			// The button's validation has already run every validator. A failure keeps the same
			// step and panel, with the validator's error label showing.
			if (!Page.IsValid) return;
            
			switch (State)
			{
				case index.PageState.WelcomePage:
					State = index.PageState.LicensePage;
					break;
				case index.PageState.LicensePage:
					State = index.PageState.DBConnectionPage;
					break;
				case index.PageState.DBConnectionPage:
					// The dropdown is filled before the step changes, so any listing error appears
					// on the database options panel.
					BuildDBOptionsDetails();
					State = index.PageState.DBOptionsPage;
					break;
				case index.PageState.DBOptionsPage:
					State = index.PageState.InstallationOptionsPage;
					break;
				case index.PageState.InstallationOptionsPage:
					BuildConfirmInstallationOptions();
					State = index.PageState.ConfirmInstallationPage;
					break;
				case index.PageState.ConfirmInstallationPage:
					// ExecuteInstallationCode sets State itself, to either the completed or the
					// error page.
					ExecuteInstallationCode();
					break;
				default:
					throw new Exception("Unexpected error");
			}

			UpdatePanelState();
		}

		/// <summary>
		/// Fails only on the license step with the checkbox unticked, and toggles the must-agree
		/// label to match.
		/// </summary>
		private void agreeValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
		{
			if (State != index.PageState.LicensePage)
			{
				args.IsValid = true;
				return;
			}

			if (agreeCheckBox.Checked)
			{
				args.IsValid = true;
				mustAgreeToLicenseLbl.Visible = false;
			}
			else
			{
				args.IsValid = false;
				mustAgreeToLicenseLbl.Visible = true;
			}
		}

		/// <summary>
		/// Adds the selected database as the initial catalog to the server-level connection string.
		/// It is used both to validate the database choice and for the final deployment.
		/// </summary>
		private string GetDBConnectionString()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(GetConnectionString());
			builder.InitialCatalog = dbDatabaseCtrl.SelectedValue;

			return builder.ConnectionString;
		}

		/// <summary>
		/// Builds a server-level connection string with no database. "Sql" uses the entered
		/// username and password, and "Win" uses integrated security. Both set a packet size of
		/// 4096. Any other choice throws.
		/// </summary>
		private string GetConnectionString()
		{
			if (dbConnectionTypeCtrl.SelectedValue == "Sql")
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
				builder.DataSource = dbConnectionServerCtrl.Text.Trim();
				builder.UserID = sqlUsernameCtrl.Text.Trim();
				builder.Password = sqlPasswordCtrl.Text.Trim();
				builder.IntegratedSecurity = false;
				builder.PacketSize = 4096;
				return builder.ConnectionString;
			}
			else if (dbConnectionTypeCtrl.SelectedValue == "Win")
			{
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
				builder.DataSource = dbConnectionServerCtrl.Text.Trim();
				builder.PacketSize = 4096;
				builder.IntegratedSecurity = true;
				return builder.ConnectionString;
			}
			else
			{
				throw new Exception("Unexpected error");
			}
		}

		private void SetConnectionError(string error)
		{
			connectionErrorLbl.Visible = true;
			connectionErrorTextLiteral.Text = error;
		}

		/// <summary>
		/// Checks the connection step in order: a server name is required, a username is required
		/// for SQL authentication, and then a test connection must open. The first failure sets the
		/// error text and stops.
		/// </summary>
		private void connectionValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
		{
			if (State != index.PageState.DBConnectionPage)
			{
				args.IsValid = true;
				return;
			}

			if (dbConnectionServerCtrl.Text.Trim() == String.Empty)
			{
				SetConnectionError("You must specify a sql server to connect to.");
				args.IsValid = false;
				return;
			}

			if (dbConnectionTypeCtrl.SelectedValue == "Sql" && sqlUsernameCtrl.Text.Trim() == String.Empty)
			{
				SetConnectionError("You must specify a username for Sql authentication.");
				args.IsValid = false;
				return;
			}

			try
			{
				using (SqlConnection conn = new SqlConnection(GetConnectionString()))
				{
					conn.Open();
				}
			}
			catch (Exception ex)
			{
				// The driver's message is encoded before it goes into the literal.
				SetConnectionError(HttpUtility.HtmlEncode(ex.Message));
				args.IsValid = false;
				return;
			}

			args.IsValid = true;
		}

		

		private void SetDbOptionsError(string error)
		{
			dbOptionsErrorLbl.Visible = true;
			dbOptionsErrorTextLiteral.Text = error;
		}

		/// <summary>
		/// Requires a selected database and then tries to open a connection to it. On success
		/// args.IsValid is left unchanged.
		/// </summary>
		private void dbOptionsValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
		{
			if (State != index.PageState.DBOptionsPage)
			{
				args.IsValid = true;
				return;
			}

			if (String.IsNullOrEmpty(dbDatabaseCtrl.SelectedValue))
			{
				SetDbOptionsError("You must select a database to install RalbeTo Forums into.");
				args.IsValid = false;
				return;
			}


			try
			{
				using (SqlConnection conn = new SqlConnection(GetDBConnectionString()))
				{
					conn.Open();
				}
			}
			catch (SqlException sqlEx)
			{
				// One specific error number gets a message tailored to the authentication type.
				// Every other number is shown with its number and encoded message.
				switch (sqlEx.Number)
				{
					case 4060:
						if (dbConnectionTypeCtrl.SelectedValue == "Win") 
							SetDbOptionsError("The selected database cannot be accessed using the Windows credentials that the web server is running under. Contact your system administrator to have them add " + Environment.UserName + " to the list of authorized logins");
						else if (dbConnectionTypeCtrl.SelectedValue == "Sql") 
							SetDbOptionsError("The selected database cannot be accessed, please select another one<br />" + HttpUtility.HtmlEncode(sqlEx.Message));
						else
							throw new Exception("Unexpected error");
						break;
					default:
						// The error literal renders markup, so the <br/> breaks the line while the
						// encoded message stays plain text.
						SetDbOptionsError(String.Format("Number:{0}:<br/>Message:{1}", sqlEx.Number, HttpUtility.HtmlEncode(sqlEx.Message)));
						break;
				}
				args.IsValid = false;
				return;
			}
			catch (Exception ex)
			{
				SetDbOptionsError(HttpUtility.HtmlEncode(ex.Message));
				args.IsValid = false;
				return;
			}
		}

		private void SetOptionsError(string error)
		{
			optionsErrorLbl.Visible = true;
			optionsErrorTextLiteral.Text = error;
		}

		/// <summary>
		/// Checks the options step in order: the license key must be present, must construct, and
		/// must report IsValid. Then the root username, root password, root email and guest
		/// username pass through the User helpers. The first failure sets the error and returns. On
		/// success args.IsValid is left unchanged.
		/// </summary>
		private void optionsValidator_ServerValidate(object source, System.Web.UI.WebControls.ServerValidateEventArgs args)
		{
			if (State != index.PageState.InstallationOptionsPage)
			{
				args.IsValid = true;
				return;
			}

			if (licenseKeyCtrl.Text.Trim() == String.Empty)
			{
				SetOptionsError("You must specify a license key.");
				args.IsValid = false;
				return;
			}
			else
			{
				RalbeTo.Licensing.License license;
				try
				{
					// The License constructor can throw on a malformed key. That is caught below
					// and reported like an invalid key.
					license = new RalbeTo.Licensing.License(licenseKeyCtrl.Text.Trim());
					if (!license.IsValid)
					{
						args.IsValid = false;
						SetOptionsError("License key is not valid.");
						return;
					}
				}
				catch (Exception ex)
				{
					SetOptionsError(HttpUtility.HtmlEncode(ex.Message));
					args.IsValid = false;
					return;
				}
			}

			string validationMsg = String.Empty;

			if (!RalbeTo.Security.User.IsUsernameValid(rootUsernameCtrl.Text.Trim(), out validationMsg))
			{
				// The helper's message is lowercased and given a "Root " prefix, so the error
				// names which account failed.
				SetOptionsError(string.Format("Root {0}", validationMsg.ToLower()));
				args.IsValid = false;
				return;
			}

			if (!RalbeTo.Security.User.IsPasswordValid(rootPasswordCtrl.Text.Trim(), out validationMsg))
			{
				SetOptionsError(string.Format("Root {0}", validationMsg.ToLower()));
				args.IsValid = false;
				return;
			}

			if (!RalbeTo.Security.User.IsEmailValid(rootEmailCtrl.Text.Trim(), out validationMsg))
			{
				SetOptionsError(string.Format("Root email {0}", validationMsg.ToLower()));
				args.IsValid = false;
				return;
			}

			if (!RalbeTo.Security.User.IsUsernameValid(guestUsernameCtrl.Text.Trim(), out validationMsg))
			{
				SetOptionsError(string.Format("Guest {0}", validationMsg.ToLower()));
				args.IsValid = false;
				return;
			}

			// The comparison ignores case, so "Admin" and "admin" count as the same name and are
			// rejected.
			if (String.Compare(rootUsernameCtrl.Text.Trim(), guestUsernameCtrl.Text.Trim(), true) == 0)
			{
				SetOptionsError("You must specify different usernames for the root and guest user.");
				args.IsValid = false;
				return;
			}
		}

		/// <summary>
		/// Fetches a demo license key and puts it into the key box. An appSettings URL, when
		/// present, replaces the service's default address. Any failure is shown as an options
		/// error and leaves the box unchanged.
		/// </summary>
		private void getDemoKeyBtn_Click(object sender, System.EventArgs e)
		{
			try
			{
				RalbeTo.Licensing.KeyService ks = new RalbeTo.Licensing.KeyService();
				if (System.Configuration.ConfigurationSettings.AppSettings["RalbeTo.Licensing.KeyService.Url"] != null)
					ks.Url = System.Configuration.ConfigurationSettings.AppSettings["RalbeTo.Licensing.KeyService.Url"];
				licenseKeyCtrl.Text = ks.GetDemoKey();
			}
			catch
			{
				SetOptionsError("Could not connect to RalbeTo.com to get trial key. Check your internet connection and try again.");
			}
		}

		#region State

		/// <summary>
		/// Kept in ViewState so the step survives postbacks. It reads as WelcomePage when nothing
		/// is stored yet, as on the first request.
		/// </summary>
		private PageState State
		{
			get
			{
				object vsObject = ViewState["PageState_X"];
				return (vsObject == null) ? index.PageState.WelcomePage : (PageState)vsObject;
			}
			set
			{
				ViewState["PageState_X"] = value;
			}
		}

		#endregion

	}
}
