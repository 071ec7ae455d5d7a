/*
 * Delegate for handlers that take a sender and IPSelectedEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using System;

	internal delegate void IPSelectedEventHandler(Object sender, IPSelectedEventArgs e);
}
