/*
 * Delegate for handlers that take a sender and TopicSelectedEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using System;

	internal delegate void TopicSelectedEventHandler(Object sender, TopicSelectedEventArgs e);
}
