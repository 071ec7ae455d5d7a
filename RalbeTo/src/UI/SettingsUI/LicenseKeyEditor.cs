/*
 * Text box for the licence key setting, styled with the textBox class; the value is stored with
 * surrounding spaces trimmed.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits the license key.
	/// </summary>
	internal class LicenseKeyEditor : TextBox, ISettingEditor
	{
		public LicenseKeyEditor(Setting setting)
			: base()
		{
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
				// Trimmed so spaces pasted around the key are not saved.
				return this.Text.Trim();
			}
			set
			{
				this.Text = value;
			}
		}

		#endregion
	}
}
