using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a whole number setting that may not be negative (0 is allowed: it means "unlimited"
	/// for some settings).  A value that is no such number keeps the setting's previous value.
	/// </summary>
	internal class PostiveIntegerEditor : TextBox, ISettingEditor
	{
		private string _value = null;

		public PostiveIntegerEditor(Setting setting)
			: base()
		{
		}

		/// <summary>
		/// Gets the largest value allowed.
		/// </summary>
		protected virtual int MaxValue
		{
			get { return int.MaxValue; }
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "textBox");
			base.AddAttributesToRender(writer);
		}

		#region ISettingEditor Members

		string ISettingEditor.SettingValue
		{
			get
			{
				int number;
				if(int.TryParse(this.Text.Trim(), out number) && number >= 0 && number <= MaxValue)
					return number.ToString();

				return _value;
			}
			set
			{
				_value = value;
				this.Text = value;
			}
		}

		#endregion
	}
}
