using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Core;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Signs a user in with username, password and "remember me". ValidateLogin lets the page
	/// refuse a user first (by adding an invalid component); LoginSucceeded follows a sign-in.
	/// Used by the forum sign-in page (with the theme's layout) and by the control panel's login
	/// page, which has no layout provider and gets plain HTML.
	/// </summary>
	internal class Login : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox usernameBox;
		protected TextBox passwordBox;
		protected CheckBox rememberMeBox;
		protected Button loginButton;

		/// <summary>
		/// Raised after the user was signed in.
		/// </summary>
		public event EventHandler LoginSucceeded;

		/// <summary>
		/// Raised before the sign-in; a handler refuses it by adding an invalid component to the
		/// context.
		/// </summary>
		public event ValidateLoginEventHandler ValidateLogin;

		public Login()
		{
		}

		protected override void OnLoad( EventArgs e )
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.validationSummary = new ComponentValidationSummary();
			this.usernameBox = new TextBox();
			this.passwordBox = new TextBox();
			this.rememberMeBox = new CheckBox();
			this.loginButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.usernameBox);
			Controls.Add(this.passwordBox);
			Controls.Add(this.rememberMeBox);
			Controls.Add(this.loginButton);

			this.usernameBox.ID = "usernameBox";
			this.passwordBox.ID = "passwordBox";
			this.passwordBox.TextMode = TextBoxMode.Password;
			this.rememberMeBox.ID = "rememberMeBox";
			this.rememberMeBox.Text = "Remember me";
			this.loginButton.ID = "loginButton";
			this.loginButton.Text = "Login";
			this.loginButton.Click += new EventHandler(loginButton_Click);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			if (GetLayoutProvider() == null) {
				writer.Write("<table>");
				writer.Write("<tr><td colspan=\"2\">");
				this.validationSummary.RenderControl(writer);
				writer.Write("</td></tr><tr><td>Username</td><td>");
				this.usernameBox.RenderControl(writer);
				writer.Write("</td></tr><tr><td>Password</td><td>");
				this.passwordBox.RenderControl(writer);
				writer.Write("</td></tr><tr><td></td><td>");
				this.rememberMeBox.RenderControl(writer);
				writer.Write("</td></tr><tr><td></td><td>");
				this.loginButton.RenderControl(writer);
				writer.Write("</td></tr></table>");
				return;
			}

			IDictionary set = GetLayoutProvider().GetParameterSet();
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "UsernameBox", this.usernameBox);
			this.AddToParameters(set, "PasswordBox", this.passwordBox);
			this.AddToParameters(set, "RememberMeBox", this.rememberMeBox);
			this.AddToParameters(set, "LoginButton", this.loginButton);
			writer.Write(GetLayout("SD_Login").ApplySection("Layout", set));
		}

		private void loginButton_Click( object sender, EventArgs e )
		{
			if (ValidateLogin != null)
				ValidateLogin(this, new ValidateLoginEventArgs(this.usernameBox.Text, this.passwordBox.Text));

			if (!RalbeTo.Context.Current.AreComponentsValid)
				return;

			if (RalbeTo.Context.SignIn(this.usernameBox.Text, this.passwordBox.Text, this.rememberMeBox.Checked)) {
				if (LoginSucceeded != null)
					LoginSucceeded(this, EventArgs.Empty);
			} else {
				RalbeTo.Context.Current.AddInvalidComponent(new LoginFailure());
			}
		}

		/// <summary>
		/// Carries the broken rule of a failed sign-in to the validation summary.
		/// </summary>
		private class LoginFailure : ComponentBase
		{
			public LoginFailure()
			{
				BrokenRules.Assert("LoginFailed", "Invalid username or password.", true);
			}
		}
	}
}
