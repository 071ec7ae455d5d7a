using System;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a yes/no setting; the value is stored as "True" or "False" (read with Convert.ToBoolean).
	/// </summary>
	internal class BooleanEditor : CheckBox, ISettingEditor
	{
		public BooleanEditor(Setting setting)
			: base()
		{
		}

		#region ISettingEditor Members

		string ISettingEditor.SettingValue
		{
			get
			{
				return this.Checked.ToString();
			}
			set
			{
				this.Checked = (value != null && value.Trim() != string.Empty && Convert.ToBoolean(value));
			}
		}

		#endregion
	}
}
