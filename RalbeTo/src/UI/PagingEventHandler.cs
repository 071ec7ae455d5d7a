/*
 * Delegate for handlers that take a sender and PagingEventArgs.
 */
namespace RalbeTo.UI
{
	using System;

	internal delegate void PagingEventHandler(Object sender, PagingEventArgs e);
}
