/*
 * Public delegate for handlers that take a sender and PrivateMessageMenuEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using RalbeTo;
using System;

	public delegate void PrivateMessageMenuEventHandler(Object sender, PrivateMessageMenuEventArgs e);
}
