using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a setting that holds several lines of text.
	/// </summary>
	internal class MultiTextEditor : TextEditor
	{
		public MultiTextEditor(Setting setting)
			: base(setting)
		{
			this.TextMode = TextBoxMode.MultiLine;
			this.Rows = 10;
		}
	}
}
