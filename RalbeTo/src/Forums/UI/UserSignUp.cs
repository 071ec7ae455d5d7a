/*
 * Signs up a new user in the way ForumApplication.SiteRegistrationMode chooses, through a form
 * rendered by the SD_UserSignUp layout. CreateChildControls always builds every control. Render
 * leaves out the password boxes when no password is asked and the agreement box when there are no
 * terms, and it shows a notice instead of the form when registration is closed or a sign up has
 * finished. signUpButton_Click builds the user, checks bans and validity, saves, sends the mails
 * for the mode and sets Message.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Core;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Registers a new user as the site's registration mode says: closed (a notice only), open
	/// (the user picks a password and may sign in at once), password e-mailed (a password is made
	/// and mailed) or approval required (the account waits for an administrator). The terms of
	/// service, when set, must be agreed to.
	/// </summary>
	internal class UserSignUp : ControlBase, INamingContainer
	{
		/// <summary>
		/// The role every registered user gets (Roles.xml of the forum deployment).
		/// </summary>
		private const string RegisteredUsersRole = "Registered Users";

		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox usernameBox;
		protected TextBox emailBox;
		protected TextBox passwordBox;
		protected TextBox confirmPasswordBox;
		protected CompareValidator confirmPasswordValidator;
		protected CheckBox agreeBox;
		protected CustomValidator agreeValidator;
		protected Button signUpButton;

		public UserSignUp()
		{
		}

		private bool AskPassword {
			// Only PasswordEmailed makes its own password; every other mode, Closed included, asks
			// the user for one.
			get { return ForumApplication.SiteRegistrationMode != UserSignUpMode.PasswordEmailed; }
		}

		private bool HasTermsOfService {
			// Null, empty or white-space-only text counts as no terms.
			get { return ForumApplication.SiteTermsOfService != null && ForumApplication.SiteTermsOfService.Trim() != String.Empty; }
		}

		/// <summary>
		/// The notice shown after the sign up, or instead of the form when registration is closed.
		/// </summary>
		protected string Message {
			// Kept in view state, so once set, the notice replaces the form on every later
			// postback of the page.
			get { return this.ViewState["Message"] as string; }
			set { this.ViewState["Message"] = value; }
		}

		protected override void OnLoad( EventArgs e )
		{
			// The children must exist before Load ends so that posted values, validators and the
			// click reach them.
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void CreateChildControls()
		{
			this.validationSummary = new ComponentValidationSummary();
			this.usernameBox = new TextBox();
			this.emailBox = new TextBox();
			this.passwordBox = new TextBox();
			this.confirmPasswordBox = new TextBox();
			this.confirmPasswordValidator = new CompareValidator();
			this.agreeBox = new CheckBox();
			this.agreeValidator = new CustomValidator();
			this.signUpButton = new Button();

			Controls.Add(this.validationSummary);
			Controls.Add(this.usernameBox);
			Controls.Add(this.emailBox);
			Controls.Add(this.passwordBox);
			Controls.Add(this.confirmPasswordBox);
			Controls.Add(this.confirmPasswordValidator);
			Controls.Add(this.agreeBox);
			Controls.Add(this.agreeValidator);
			Controls.Add(this.signUpButton);
			this.signUpButton.ID = "signUpButton";

			this.usernameBox.ID = "usernameBox";
			this.emailBox.ID = "emailBox";
			this.passwordBox.ID = "passwordBox";
			this.passwordBox.TextMode = TextBoxMode.Password;
			this.confirmPasswordBox.ID = "confirmPasswordBox";
			this.confirmPasswordBox.TextMode = TextBoxMode.Password;
			this.agreeBox.ID = "agreeBox";
			this.agreeBox.Text = "I agree to the terms of service";

			this.confirmPasswordValidator.EnableClientScript = false;
			this.confirmPasswordValidator.ControlToValidate = "confirmPasswordBox";
			this.confirmPasswordValidator.ControlToCompare = "passwordBox";
			this.confirmPasswordValidator.ErrorMessage = "The passwords do not match.";
			this.confirmPasswordValidator.Display = ValidatorDisplay.None;
			// Disabled when no password is asked, so the hidden boxes cannot fail the comparison.
			this.confirmPasswordValidator.Enabled = AskPassword;

			this.agreeValidator.EnableClientScript = false;
			this.agreeValidator.ErrorMessage = "You must agree to the terms of service.";
			this.agreeValidator.Display = ValidatorDisplay.None;
			// No ControlToValidate is set, so the server runs this check on every validation,
			// whatever the checkbox holds.
			this.agreeValidator.ServerValidate += new ServerValidateEventHandler(agreeValidator_ServerValidate);

			this.signUpButton.Text = "Sign Up";
			this.signUpButton.Click += new EventHandler(signUpButton_Click);
		}

		protected override void Render( HtmlTextWriter writer )
		{
			IDictionary set = GetLayoutProvider().GetParameterSet();
			bool closed = ForumApplication.SiteRegistrationMode == UserSignUpMode.Closed;

			// Closed switches the layout to notice mode: after a finished open sign up, Message is
			// set, so Closed is true and the notice carries that message.
			set["Closed"] = closed || this.Message != null;
			// When registration is closed, its own notice wins over any stored Message.
			if (closed)
				set["Message"] = "Registration is closed.";
			else if (this.Message != null)
				set["Message"] = this.Message;

			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "UsernameBox", this.usernameBox);
			this.AddToParameters(set, "EmailBox", this.emailBox);
			set["AskPassword"] = AskPassword;
			if (AskPassword) {
				this.AddToParameters(set, "PasswordBox", this.passwordBox);
				this.AddToParameters(set, "ConfirmPasswordBox", this.confirmPasswordBox);
			}
			set["HasTermsOfService"] = HasTermsOfService;
			if (HasTermsOfService) {
				// The terms are HTML-encoded, so they appear as plain text.
				set["TermsOfService"] = HttpUtility.HtmlEncode(ForumApplication.SiteTermsOfService);
				this.AddToParameters(set, "AgreeBox", this.agreeBox);
			}
			this.AddToParameters(set, "SignUpButton", this.signUpButton);

			writer.Write(GetLayout("SD_UserSignUp").ApplySection("Layout", set));
		}

		private void agreeValidator_ServerValidate( object source, ServerValidateEventArgs args )
		{
			// Without terms the check passes even when the box is unchecked.
			args.IsValid = !HasTermsOfService || this.agreeBox.Checked;
		}

		private void signUpButton_Click( object sender, EventArgs e )
		{
			UserSignUpMode mode = ForumApplication.SiteRegistrationMode;
			// The form is hidden when registration is closed, but a posted click is still refused
			// here.
			if (mode == UserSignUpMode.Closed)
				throw new SecurityViolationException();

			if (!this.Page.IsValid)
				return;

			User user = User.NewUser();
			user.Username = this.usernameBox.Text;
			user.Email = this.emailBox.Text;
			// Without an asked password, the account gets the first eight characters of a new GUID
			// in N format, which are eight hexadecimal digits.
			user.Password = AskPassword ? this.passwordBox.Text : Guid.NewGuid().ToString("N").Substring(0, 8);
			// Only ApprovalRequired holds the account back; the open and e-mailed modes approve it
			// at once.
			user.AccountStatus = mode == UserSignUpMode.ApprovalRequired ? UserAccountStatus.PendingApproval : UserAccountStatus.Approved;

			// Each role named RegisteredUsersRole replaces RoleIDs, so the last match wins; with
			// no match, RoleIDs stays as NewUser left it.
			foreach (Role.ReadOnlyRole role in Role.LoadAll())
				if (role.Name == RegisteredUsersRole)
					user.RoleIDs = new int[] { role.ID };

			// The checks run in order and only the first failure is reported: a banned username,
			// then a banned e-mail, then the user's own rules.
			if (BannedUsername.GetAll().IsBanned(user.Username))
				RalbeTo.Context.Current.AddInvalidComponent(new SignUpFailure("This username may not be used."));
			else if (BannedEmail.LoadAll().IsBanned(user.Email))
				RalbeTo.Context.Current.AddInvalidComponent(new SignUpFailure("This email address may not be used."));
			else if (!user.IsValid)
				RalbeTo.Context.Current.AddInvalidComponent(user);
			if (!RalbeTo.Context.Current.AreComponentsValid)
				return;

			// Saving refuses a username already in use.
			try {
				user.Save();
			} catch (ApplicationException ex) {
				// The exception text becomes the summary message, and the method returns before
				// any mail is sent or Message is set, so the form stays on screen.
				RalbeTo.Context.Current.AddInvalidComponent(new SignUpFailure(ex.Message));
				return;
			}

			// Approval mode calls both pending approval mail builders; the other two modes both
			// send the welcome mail and differ only in the notice shown.
			if (mode == UserSignUpMode.ApprovalRequired) {
				Emails.CreatePendingApprovalEmail(user);
				Emails.CreateAdminPendingApprovalEmail(user);
				this.Message = "Your account was created and awaits the approval of an administrator.";
			} else if (mode == UserSignUpMode.PasswordEmailed) {
				Emails.CreateWelcomeEmail(user);
				this.Message = "Your account was created; your password was sent to your email address.";
			} else {
				Emails.CreateWelcomeEmail(user);
				this.Message = "Your account was created; you may now sign in.";
			}
		}

		/// <summary>
		/// Carries a refused sign up to the validation summary.
		/// </summary>
		private class SignUpFailure : ComponentBase
		{
			public SignUpFailure( string message )
			{
				// Records the given message as a broken SignUp rule at once; nothing else is
				// checked.
				BrokenRules.Assert("SignUp", message, true);
			}
		}
	}
}
