/*
 * Drop-down editor offering the four UserSignUpMode values, each stored under the enum member's
 * name, so the setting value is a string such as "Open" or "ApprovalRequired".
 */
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;
using RalbeTo.Security;

namespace RalbeTo.UI.SettingsUI
{
	internal class UserSignUpModeEditor : DropDownList, ISettingEditor
	{
		public UserSignUpModeEditor(Setting setting)
			: base()
		{
			Items.Add(
				new ListItem(
						"Anybody can register",
						UserSignUpMode.Open.ToString()
					)
				);

			Items.Add(
				new ListItem(
						"Nobody can register",
						UserSignUpMode.Closed.ToString()
					)
				);

			Items.Add(
				new ListItem(
						"Users must be approved",
						UserSignUpMode.ApprovalRequired.ToString()
					)
				);

			Items.Add(
				new ListItem(
						"Password is emailed to users",
						UserSignUpMode.PasswordEmailed.ToString()
					)
				);
		}

		#region ISettingEditor Members

		string ISettingEditor.SettingValue
		{
			get
			{
				return this.SelectedValue;
			}
			set
			{
				// Clearing first keeps at most one item selected; a value matching no item name
				// leaves nothing explicitly selected.
				this.ClearSelection();
				ListItem li = this.Items.FindByValue(value);

				if (li != null)
				{
					li.Selected = true;
				}
			}
		}

		#endregion
	}
}
