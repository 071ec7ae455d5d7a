/*
 * Text box editor for a setting: the stored string is shown and read back unchanged through Text,
 * and the box always renders with the textBox class.
 */
using RalbeTo.UI;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	internal class TextEditor : TextBox, ISettingEditor
	{
		public TextEditor(Setting setting)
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
				return this.Text;
			}
			set
			{
				this.Text = value;
			}
		}

		#endregion
	}
}
