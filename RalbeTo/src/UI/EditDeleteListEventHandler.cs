/*
 * Delegate for handlers that take a sender and EditDeleteListEventArgs.
 */
namespace RalbeTo.UI
{
	using System;

	internal delegate void EditDeleteListEventHandler(Object sender, EditDeleteListEventArgs e);
}
