using System;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Carries the forum chosen in a selection event. It may be null when constructed with null.
	/// </summary>
	class ForumSelectedEventArgs : EventArgs
	{
		private Forum _forum = null;
		public ForumSelectedEventArgs(Forum forum)
		{
			_forum = forum;
		}
		public Forum Forum
		{
			get { return _forum; }
		}
	}
}
