using System;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// The forum and role of the permission chosen in a <see cref="ForumPermissionList"/>; the
	/// null forum ID stands for the default of all forums.
	/// </summary>
	internal class ForumPermissionListEventArgs : EventArgs
	{
		private int _forumID;
		private int _roleID;

		public ForumPermissionListEventArgs(int forumID, int roleID)
		{
			_forumID = forumID;
			_roleID = roleID;
		}

		public int ForumID
		{
			get { return _forumID; }
		}

		public int RoleID
		{
			get { return _roleID; }
		}
	}
}
