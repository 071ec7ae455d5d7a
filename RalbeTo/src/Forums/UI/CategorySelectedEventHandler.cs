/*
 * Delegate for handlers that take a sender and CategorySelectedEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using System;

	internal delegate void CategorySelectedEventHandler(Object sender, CategorySelectedEventArgs e);
}
