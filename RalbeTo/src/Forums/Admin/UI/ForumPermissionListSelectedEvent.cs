/*
 * Delegate for handlers that take a sender and ForumPermissionListEventArgs.
 */
namespace RalbeTo.Forums.Admin.UI
{
	using System;

	internal delegate void ForumPermissionListSelectedEvent(Object sender, ForumPermissionListEventArgs e);
}
