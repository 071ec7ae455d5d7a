namespace RalbeTo.UI
{
	using RalbeTo.Forums.UI;
	using System;

	/// <summary>
	/// Carries PreUserSaveEventArgs, which are raised before a user is saved.
	/// </summary>
	internal delegate void PreUserSaveEventHandler(Object sender, PreUserSaveEventArgs e);
}
