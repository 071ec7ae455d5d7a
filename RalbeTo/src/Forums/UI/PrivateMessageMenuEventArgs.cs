using System;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Carries the private message folder chosen in the private message menu.
	/// </summary>
	public class PrivateMessageMenuEventArgs : EventArgs
	{
		private PrivateMessageView _view;
		public PrivateMessageMenuEventArgs(PrivateMessageView view)
		{
			_view = view;
		}
		public PrivateMessageView View
		{
			get { return _view; }
		}
	}
}
