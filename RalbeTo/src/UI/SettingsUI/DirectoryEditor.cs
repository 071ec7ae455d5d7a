using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a setting that holds a forum path to a directory (ie. ~\theme).
	/// </summary>
	internal class DirectoryEditor : TextEditor
	{
		public DirectoryEditor(Setting setting)
			: base(setting)
		{
		}
	}
}
