/*
 * Delegate for handlers that take a sender and ForumSelectedEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using System;

	internal delegate void ForumSelectedEventHandler(Object sender, ForumSelectedEventArgs e);
}
