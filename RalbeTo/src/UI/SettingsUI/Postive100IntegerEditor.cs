using System;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a whole number setting from 0 to 100 (a percentage such as the JPEG quality).
	/// </summary>
	internal class Postive100IntegerEditor : PostiveIntegerEditor
	{
		public Postive100IntegerEditor(Setting setting)
			: base(setting)
		{
		}

		protected override int MaxValue
		{
			get { return 100; }
		}
	}
}
