/*
 * Binds a User to a form of username, email, password, account status and roles through the base
 * form's overrides. The status and role lists are rebuilt in SetDefaultProperties, set from the
 * loaded user in SetFromComponent, and read back in ExtractComponent. The status loaded for
 * editing is kept in view state. OnUpdated, after the save postback, uses it to spot a move out of
 * pending approval and create the matching email.
 */
using System;
using System.Web.UI.WebControls;
using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.UI
{
	/// <summary>
	///		Creates or edits a user: username, email, password, account status and roles. Moving an
	///		account out of pending approval sends the user the approved or rejected email.
	/// </summary>
	internal class CreateEditUser
		: CreateEditFormBase
	{
		// Static controls
		private TextBox usernameBox = null;
		private TextBox emailBox = null;
		private TextBox passwordBox = null;
		private DropDownList accountStatusBox = null;
		private CheckBoxList rolesBox = null;

		// Static rows
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("User Details", new string[]{}, new string[]{ }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Username", "Username", new string[]{ }, "usernameBox"),
			new CreateEditFormBase.CompositeRow("Email", "Email", new string[]{ }, "emailBox"),
			new CreateEditFormBase.CompositeRow("Password", "Password", new string[]{ }, "passwordBox"),
			new CreateEditFormBase.CompositeRow("Account Status", "AccountStatus", new string[]{ }, "accountStatusBox"),
			new CreateEditFormBase.CompositeRow("Roles", new string[]{ }, "rolesBox")
		};

		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; }
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			passwordBox.TextMode = TextBoxMode.Password;
			accountStatusBox.Items.Clear();
			foreach (UserAccountStatus status in new UserAccountStatus[] { UserAccountStatus.Approved, UserAccountStatus.PendingApproval, UserAccountStatus.Disapproved, UserAccountStatus.Banned })
			{
				// The value is the numeric status, not its name; ExtractComponent converts it back
				// with Convert.ToInt32.
				accountStatusBox.Items.Add(new ListItem(status.ToString(), ((int)status).ToString()));
			}
			rolesBox.Items.Clear();
			foreach (Role.ReadOnlyRole role in Role.LoadAll())
			{
				rolesBox.Items.Add(new ListItem(role.Name, role.ID.ToString()));
			}
		}
		protected override void SetFromComponent(ComponentBase component)
		{
			User user = component as User;
			usernameBox.Text = user.Username;
			emailBox.Text = user.Email;
			// In create mode the status list is left as built, so the DropDownList shows its first
			// item, Approved, and PreviousStatus stays Unset.
			if (Mode == CreateEditMode.Edit)
			{
				// The password is kept unless a new one is entered
				accountStatusBox.SelectedValue = ((int)user.AccountStatus).ToString();
				// Kept in view state so the save postback still knows the status before the edit.
				PreviousStatus = user.AccountStatus;
			}
			foreach (int roleID in user.RoleIDs)
			{
				ListItem item = rolesBox.Items.FindByValue(roleID.ToString());
				if (item != null)
				{
					item.Selected = true;
				}
			}
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			User user = (User)component;
			user.Username = usernameBox.Text;
			user.Email = emailBox.Text;
			// An empty box in edit mode keeps the stored password; in create mode the box is
			// always copied, even when empty.
			if (Mode == CreateEditMode.Create || passwordBox.Text != String.Empty)
			{
				user.Password = passwordBox.Text;
			}
			user.AccountStatus = (UserAccountStatus)Convert.ToInt32(accountStatusBox.SelectedValue);
			System.Collections.ArrayList roles = new System.Collections.ArrayList();
			foreach (ListItem item in rolesBox.Items)
			{
				if (item.Selected)
				{
					roles.Add(Convert.ToInt32(item.Value));
				}
			}
			user.RoleIDs = (int[])roles.ToArray(typeof(int));
			return user;
		}
		protected override ComponentBase CreateComponent(int id)
		{
			if (id == Settings.Current.NullIntID)
			{
				return User.NewUser();
			}
			return User.LoadUser(id);
		}
		/// <summary>
		/// Saves as the base form does, then tells a user leaving pending approval whether the
		/// account was approved or rejected.
		/// </summary>
		protected override void OnUpdated(int id)
		{
			User user = (User)EditedComponent;
			// Only PendingApproval to Approved or to Disapproved creates an email. Other moves,
			// such as to Banned, or a new user whose PreviousStatus is Unset, create none. The
			// email is created before base.OnUpdated runs.
			if (PreviousStatus == UserAccountStatus.PendingApproval && user.AccountStatus == UserAccountStatus.Approved)
			{
				RalbeTo.Forums.Components.Emails.CreateAccountApprovedEmail(user);
			}
			else if (PreviousStatus == UserAccountStatus.PendingApproval && user.AccountStatus == UserAccountStatus.Disapproved)
			{
				RalbeTo.Forums.Components.Emails.CreateAccountRejectedEmail(user);
			}
			base.OnUpdated(id);
		}
		private UserAccountStatus PreviousStatus
		{
			get
			{
				object status = ViewState["previousStatus"];
				// Unset when nothing was stored, as for a new user.
				return status == null ? UserAccountStatus.Unset : (UserAccountStatus)status;
			}
			set { ViewState["previousStatus"] = value; }
		}
	}
}
